/*
 * Stand-in for the native BIM loader ("BimLoader"), which can not be had here. It reads what it can
 * from the file itself:
 * - IFC (STEP text): each product (an entity with a GlobalId and a placement) is a node, named by its
 *   Name; its properties are Type, GlobalId and Description; its points are the IFCCARTESIANPOINTs
 *   reached from its representation (not through representation contexts), moved by the locations
 *   of its local placement and the placements that one is relative to (axes are not turned); the box
 *   holds every IFCCARTESIANPOINT; the geolocation is the IFCSITE's reference latitude, longitude and
 *   elevation (WGS 84);
 * - ASCII FBX: each "Model:" is a node, with the properties Type and Id; its points are the vertices
 *   of the geometry connected to it ("C: "OO",<geometry>,<model>"); the box holds every "Vertices:"
 *   array; an FBX holds no geolocation. A binary FBX is refused with -50003.
 * BimGetNodePoints hands a node's points to the engine stand-in (stubs/terra) for model paths
 * "<file>|<node>".
 * Strings go back as BSTRs laid out as .NET's runtime frees them. Built by the ThreeDML build with gcc
 * as libBimLoader.so.
 */
#include <ctype.h>
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define BIM_FORMAT_NOT_SUPPORTED (-50003)
#define BIM_CANNOT_OPEN (-1)
#define VT_BSTR 8
#define MAX_PROPERTIES 3

typedef struct {
    char *name;
    char *properties[MAX_PROPERTIES];
    double *points;
    int pointCount, pointCapacity;
} BimNode;

typedef struct {
    int isIfc;
    BimNode *nodes;
    int count, capacity;
    double min[3], max[3];
    int hasBox;
    double latitude, longitude, elevation;
    int hasLatitude, hasLongitude, hasElevation;
} BimLoader;

static const char *IfcProperties[] = {"Type", "GlobalId", "Description"};
static const char *FbxProperties[] = {"Type", "Id"};

static uint16_t *bstr(const char *text)
{
    size_t length = text ? strlen(text) : 0;
    uint8_t *block = malloc(8 + (length + 1) * 2);
    uint32_t bytes = (uint32_t)(length * 2);
    memcpy(block + 4, &bytes, 4);
    uint16_t *chars = (uint16_t *)(block + 8);
    for (size_t i = 0; i < length; i++)
        chars[i] = (unsigned char)text[i];
    chars[length] = 0;
    return chars;
}

static char *utf16_to_ascii(const uint16_t *text)
{
    if (text == NULL)
        return NULL;
    size_t length = 0;
    while (text[length])
        length++;
    char *out = malloc(length + 1);
    for (size_t i = 0; i < length; i++)
        out[i] = text[i] < 0x80 ? (char)text[i] : '?';
    out[length] = 0;
    return out;
}

static char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc((size_t)length + 1);
    size_t read = fread(text, 1, (size_t)length, f);
    text[read] = 0;
    fclose(f);
    return text;
}

static void add_point(BimLoader *b, const double *p)
{
    for (int k = 0; k < 3; k++) {
        b->min[k] = b->hasBox ? fmin(b->min[k], p[k]) : p[k];
        b->max[k] = b->hasBox ? fmax(b->max[k], p[k]) : p[k];
    }
    b->hasBox = 1;
}

static void add_node_point(BimNode *node, double x, double y, double z)
{
    if (node->pointCount == node->pointCapacity) {
        node->pointCapacity = node->pointCapacity ? node->pointCapacity * 2 : 16;
        node->points = realloc(node->points, (size_t)node->pointCapacity * 3 * sizeof(double));
    }
    double *p = node->points + (size_t)node->pointCount++ * 3;
    p[0] = x;
    p[1] = y;
    p[2] = z;
}

static BimNode *add_node(BimLoader *b, const char *name)
{
    if (b->count == b->capacity) {
        b->capacity = b->capacity ? b->capacity * 2 : 16;
        b->nodes = realloc(b->nodes, (size_t)b->capacity * sizeof(BimNode));
    }
    BimNode *node = &b->nodes[b->count++];
    memset(node, 0, sizeof *node);
    node->name = strdup(name);
    return node;
}

/* ---- IFC ---- */

/* The top-level arguments of a STEP record, strings unquoted; returns the count. */
static int step_arguments(const char *p, char **args, int max)
{
    int count = 0, depth = 0;
    char buffer[4096];
    size_t n = 0;
    for (; *p; p++) {
        if (*p == '\'') {
            for (p++; *p && !(*p == '\'' && p[1] != '\''); p++) {
                if (*p == '\'')
                    p++;
                if (n < sizeof buffer - 1)
                    buffer[n++] = *p;
            }
            continue;
        }
        if (*p == '(')
            depth++;
        if (*p == ')' && --depth < 0)
            break;
        if (*p == ',' && depth == 0) {
            buffer[n] = 0;
            if (count < max)
                args[count++] = strdup(buffer);
            n = 0;
            continue;
        }
        if (!isspace((unsigned char)*p) && n < sizeof buffer - 1)
            buffer[n++] = *p;
    }
    buffer[n] = 0;
    if (count < max)
        args[count++] = strdup(buffer);
    return count;
}

/* A latitude or longitude written as (degrees, minutes, seconds[, millionths of a second]). */
static int compound_angle(const char *text, double *angle)
{
    long parts[4] = {0, 0, 0, 0};
    int n = sscanf(text, "(%ld,%ld,%ld,%ld)", &parts[0], &parts[1], &parts[2], &parts[3]);
    if (n < 1)
        return 0;
    double sign = parts[0] < 0 || parts[1] < 0 || parts[2] < 0 ? -1 : 1;
    *angle = sign * (labs(parts[0]) + labs(parts[1]) / 60.0 + (labs(parts[2]) + labs(parts[3]) / 1e6) / 3600.0);
    return 1;
}

typedef struct {
    long id;
    char type[64];
    const char *args; /* from the record's opening parenthesis */
} StepRecord;

static int compare_records(const void *a, const void *b)
{
    long x = ((const StepRecord *)a)->id, y = ((const StepRecord *)b)->id;
    return (x > y) - (x < y);
}

/* The record a reference such as "#12" names, or NULL. */
static const StepRecord *find_record(const StepRecord *sorted, int count, const char *reference)
{
    if (reference == NULL || reference[0] != '#')
        return NULL;
    StepRecord key = {.id = atol(reference + 1)};
    return bsearch(&key, sorted, (size_t)count, sizeof key, compare_records);
}

static void ifc_point(const StepRecord *r, double *p)
{
    char *args[1] = {0};
    p[0] = p[1] = p[2] = 0;
    if (step_arguments(r->args + 1, args, 1) == 1)
        sscanf(args[0], "(%lf,%lf,%lf)", &p[0], &p[1], &p[2]);
    free(args[0]);
}

/* The n-th argument of a record that is a reference, or NULL. */
static const StepRecord *referenced(const StepRecord *sorted, int count, const StepRecord *r, int n)
{
    char *args[16] = {0};
    int found = r ? step_arguments(r->args + 1, args, 16) : 0;
    const StepRecord *result = n < found ? find_record(sorted, count, args[n]) : NULL;
    for (int i = 0; i < found; i++)
        free(args[i]);
    return result;
}

/* Adds the points reached from a record, each moved by the offset. */
static void collect_points(const StepRecord *sorted, int count, const StepRecord *r, char *seen, const double *offset, BimNode *node)
{
    if (r == NULL || seen[r - sorted])
        return;
    seen[r - sorted] = 1;
    if (strcmp(r->type, "IFCCARTESIANPOINT") == 0) {
        double p[3];
        ifc_point(r, p);
        add_node_point(node, p[0] + offset[0], p[1] + offset[1], p[2] + offset[2]);
        return;
    }
    if (strncmp(r->type, "IFCGEOMETRICREPRESENTATION", 26) == 0)
        return;
    for (const char *p = r->args; *p && *p != ';'; p++) {
        if (*p == '\'') {
            for (p++; *p && !(*p == '\'' && p[1] != '\''); p++)
                if (*p == '\'')
                    p++;
        } else if (*p == '#') {
            collect_points(sorted, count, find_record(sorted, count, p), seen, offset, node);
        }
    }
}

static void read_ifc(BimLoader *b, char *text)
{
    StepRecord *records = NULL;
    int count = 0, capacity = 0;
    for (char *record = strchr(text, '#'); record; record = strchr(record + 1, '#')) {
        char *equals = strchr(record, '=');
        char *open = equals ? strchr(equals, '(') : NULL;
        char *end = open ? strchr(open, ';') : NULL;
        if (!open || !end || equals - record > 20)
            continue;
        if (count == capacity) {
            capacity = capacity ? capacity * 2 : 64;
            records = realloc(records, (size_t)capacity * sizeof(StepRecord));
        }
        StepRecord *r = &records[count++];
        size_t t = 0;
        for (char *p = equals + 1; p < open && t < sizeof r->type - 1; p++)
            if (!isspace((unsigned char)*p))
                r->type[t++] = (char)toupper((unsigned char)*p);
        r->type[t] = 0;
        r->id = atol(record + 1);
        r->args = open;
        record = end;
    }
    StepRecord *sorted = malloc((size_t)count * sizeof(StepRecord) + 1);
    memcpy(sorted, records, (size_t)count * sizeof(StepRecord));
    qsort(sorted, (size_t)count, sizeof(StepRecord), compare_records);
    char *seen = malloc((size_t)count + 1);

    for (int i = 0; i < count; i++) {
        const StepRecord *r = &records[i];
        char *args[16] = {0};
        int argc = step_arguments(r->args + 1, args, 16);
        if (strcmp(r->type, "IFCCARTESIANPOINT") == 0) {
            double p[3] = {0, 0, 0};
            sscanf(args[0], "(%lf,%lf,%lf)", &p[0], &p[1], &p[2]);
            add_point(b, p);
        } else if (argc >= 7 && strlen(args[0]) == 22 && strncmp(r->type, "IFCREL", 6) != 0 && args[5][0] == '#') {
            BimNode *node = add_node(b, strcmp(args[2], "$") == 0 ? r->type : args[2]);
            node->properties[0] = strdup(r->type);
            node->properties[1] = strdup(args[0]);
            node->properties[2] = strdup(strcmp(args[3], "$") == 0 ? "" : args[3]);
            if (strcmp(r->type, "IFCSITE") == 0 && argc >= 12) {
                b->hasLatitude = compound_angle(args[9], &b->latitude);
                b->hasLongitude = compound_angle(args[10], &b->longitude);
                b->hasElevation = sscanf(args[11], "%lf", &b->elevation) == 1;
            }
            /* IFCLOCALPLACEMENT(relative to, IFCAXIS2PLACEMENT3D(location, ...)) */
            double offset[3] = {0, 0, 0};
            int steps = 0;
            for (const StepRecord *placement = find_record(sorted, count, args[5]);
                 placement && strcmp(placement->type, "IFCLOCALPLACEMENT") == 0 && steps++ < count;
                 placement = referenced(sorted, count, placement, 0)) {
                const StepRecord *location = referenced(sorted, count, referenced(sorted, count, placement, 1), 0);
                if (location && strcmp(location->type, "IFCCARTESIANPOINT") == 0) {
                    double p[3];
                    ifc_point(location, p);
                    for (int k = 0; k < 3; k++)
                        offset[k] += p[k];
                }
            }
            memset(seen, 0, (size_t)count);
            collect_points(sorted, count, find_record(sorted, count, args[6]), seen, offset, node);
        }
        for (int k = 0; k < argc; k++)
            free(args[k]);
    }
    free(seen);
    free(sorted);
    free(records);
}

/* ---- ASCII FBX ---- */

typedef struct {
    long long id;
    BimNode points; /* only its points are used */
} FbxGeometry;

static void read_fbx(BimLoader *b, char *text)
{
    FbxGeometry *geometries = NULL;
    int geometryCount = 0;
    BimNode *current = NULL;
    for (char *line = text; line && *line; line = strchr(line, '\n'), line = line ? line + 1 : NULL) {
        while (*line == ' ' || *line == '\t')
            line++;
        long long id, child, parent;
        if (strncmp(line, "Model:", 6) == 0) {
            char name[256] = "", kind[64] = "";
            current = NULL;
            if (sscanf(line + 6, " %lld, \"Model::%255[^\"]\", \"%63[^\"]\"", &id, name, kind) >= 2) {
                char number[32];
                snprintf(number, sizeof number, "%lld", id);
                BimNode *node = add_node(b, name);
                node->properties[0] = strdup(kind);
                node->properties[1] = strdup(number);
            }
        } else if (strncmp(line, "Geometry:", 9) == 0 && sscanf(line + 9, " %lld", &id) == 1) {
            geometries = realloc(geometries, (size_t)(geometryCount + 1) * sizeof(FbxGeometry));
            memset(&geometries[geometryCount], 0, sizeof(FbxGeometry));
            geometries[geometryCount].id = id;
            current = &geometries[geometryCount++].points;
        } else if (strncmp(line, "C:", 2) == 0 && sscanf(line + 2, " \"OO\" , %lld , %lld", &child, &parent) == 2) {
            for (int g = 0; g < geometryCount; g++) {
                if (geometries[g].id != child)
                    continue;
                const BimNode *from = &geometries[g].points;
                for (int n = 0; n < b->count; n++)
                    if (atoll(b->nodes[n].properties[1]) == parent)
                        for (int i = 0; i < from->pointCount; i++)
                            add_node_point(&b->nodes[n], from->points[i * 3], from->points[i * 3 + 1], from->points[i * 3 + 2]);
            }
        } else if (strncmp(line, "Vertices:", 9) == 0) {
            char *p = strstr(line, "a:");
            double point[3];
            int n = 0;
            for (p = p ? p + 2 : NULL; p && *p && *p != '}';) {
                char *next;
                double value = strtod(p, &next);
                if (next == p) {
                    p++;
                    continue;
                }
                p = next;
                point[n++] = value;
                if (n == 3) {
                    add_point(b, point);
                    if (current)
                        add_node_point(current, point[0], point[1], point[2]);
                    n = 0;
                }
            }
        }
    }
    for (int g = 0; g < geometryCount; g++)
        free(geometries[g].points.points);
    free(geometries);
}

/* ---- entry points ---- */

int BimCreateFbxLoader(const uint16_t *filename, const uint16_t *attribXml, uint32_t flags, BimLoader **handle)
{
    (void)attribXml;
    (void)flags;
    char *path = utf16_to_ascii(filename);
    char *text = path ? read_file(path) : NULL;
    size_t length = path ? strlen(path) : 0;
    int isIfc = length > 4 && strcasecmp(path + length - 4, ".ifc") == 0;
    free(path);
    if (text == NULL)
        return BIM_CANNOT_OPEN;
    if (strncmp(text, "Kaydara FBX Binary", 18) == 0) {
        free(text);
        return BIM_FORMAT_NOT_SUPPORTED;
    }
    BimLoader *b = calloc(1, sizeof(BimLoader));
    b->isIfc = isIfc;
    if (isIfc)
        read_ifc(b, text);
    else
        read_fbx(b, text);
    free(text);
    *handle = b;
    return 0;
}

void BimDestroyLoader(BimLoader *b)
{
    for (int i = 0; i < b->count; i++) {
        free(b->nodes[i].name);
        for (int k = 0; k < MAX_PROPERTIES; k++)
            free(b->nodes[i].properties[k]);
        free(b->nodes[i].points);
    }
    free(b->nodes);
    free(b);
}

int BimGetPropertiesCount(BimLoader *b)
{
    return b->isIfc ? 3 : 2;
}

int BimGetPropertyType(BimLoader *b, int index)
{
    (void)b;
    (void)index;
    return VT_BSTR;
}

uint16_t *BimGetPropertyName(BimLoader *b, int index)
{
    return bstr(b->isIfc ? IfcProperties[index] : FbxProperties[index]);
}

int BimGetNodesCount(BimLoader *b)
{
    return b->count;
}

uint16_t *BimGetNodeName(BimLoader *b, int node)
{
    return bstr(b->nodes[node].name);
}

uint16_t *BimGetNodeProperty(BimLoader *b, int node, int property)
{
    return bstr(b->nodes[node].properties[property]);
}

/* A node's own points as x,y,z in the file's axes; the count, or -1 for a node that does not exist. */
int BimGetNodePoints(BimLoader *b, int node, const double **xyz)
{
    if (node < 0 || node >= b->count)
        return -1;
    *xyz = b->nodes[node].points;
    return b->nodes[node].pointCount;
}

/* The centre of the file's box, for every node. */
void BimGetNodePoint(BimLoader *b, int node, double *point)
{
    (void)node;
    for (int k = 0; k < 3; k++)
        point[k] = b->hasBox ? (b->min[k] + b->max[k]) / 2 : 0;
}

int BimGetApproxBBox(BimLoader *b, double *min, double *max)
{
    for (int k = 0; k < 3; k++) {
        min[k] = b->min[k];
        max[k] = b->max[k];
    }
    return b->hasBox ? 0 : 1;
}

static const char *Wgs84 = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],"
                           "PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433],AUTHORITY[\"EPSG\",\"4326\"]]";

uint16_t *BimGetGeoLocation(BimLoader *b, double scale, double *x, double *y, double *height, int *haveX, int *haveY, int *haveHeight)
{
    *haveX = b->hasLongitude;
    *haveY = b->hasLatitude;
    *haveHeight = b->hasElevation;
    *x = b->longitude;
    *y = b->latitude;
    *height = b->elevation * scale;
    return *haveX || *haveY ? bstr(Wgs84) : NULL;
}

uint16_t *BimGetGeoLocationFromFile(const uint16_t *filename, double scale, double *x, double *y, double *height, int *haveX, int *haveY, int *haveHeight)
{
    BimLoader *b = NULL;
    *haveX = *haveY = *haveHeight = 0;
    if (BimCreateFbxLoader(filename, NULL, 0, &b) != 0)
        return NULL;
    uint16_t *wkt = BimGetGeoLocation(b, scale, x, y, height, haveX, haveY, haveHeight);
    BimDestroyLoader(b);
    return wkt;
}
