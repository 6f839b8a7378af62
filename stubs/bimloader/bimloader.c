/*
 * Stand-in for the native BIM loader ("BimLoader"), which can not be had here. It reads what it can
 * from the file itself:
 * - IFC (STEP text): each product (an entity with a GlobalId and a placement) is a node, named by its
 *   Name; its properties are Type, GlobalId and Description; the box holds every IFCCARTESIANPOINT;
 *   the geolocation is the IFCSITE's reference latitude, longitude and elevation (WGS 84);
 * - ASCII FBX: each "Model:" is a node, with the properties Type and Id; the box holds every
 *   "Vertices:" array; an FBX holds no geolocation. A binary FBX is refused with -50003.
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

static void read_ifc(BimLoader *b, char *text)
{
    for (char *record = strchr(text, '#'); record; record = strchr(record + 1, '#')) {
        char *equals = strchr(record, '=');
        char *open = equals ? strchr(equals, '(') : NULL;
        char *end = open ? strchr(open, ';') : NULL;
        if (!open || !end || equals - record > 20)
            continue;
        char type[64];
        size_t t = 0;
        for (char *p = equals + 1; p < open && t < sizeof type - 1; p++)
            if (!isspace((unsigned char)*p))
                type[t++] = (char)toupper((unsigned char)*p);
        type[t] = 0;
        char *args[16] = {0};
        int count = step_arguments(open + 1, args, 16);
        if (strcmp(type, "IFCCARTESIANPOINT") == 0) {
            double p[3] = {0, 0, 0};
            sscanf(args[0], "(%lf,%lf,%lf)", &p[0], &p[1], &p[2]);
            add_point(b, p);
        } else if (count >= 7 && strlen(args[0]) == 22 && strncmp(type, "IFCREL", 6) != 0 && args[5][0] == '#') {
            BimNode *node = add_node(b, strcmp(args[2], "$") == 0 ? type : args[2]);
            node->properties[0] = strdup(type);
            node->properties[1] = strdup(args[0]);
            node->properties[2] = strdup(strcmp(args[3], "$") == 0 ? "" : args[3]);
            if (strcmp(type, "IFCSITE") == 0 && count >= 12) {
                b->hasLatitude = compound_angle(args[9], &b->latitude);
                b->hasLongitude = compound_angle(args[10], &b->longitude);
                b->hasElevation = sscanf(args[11], "%lf", &b->elevation) == 1;
            }
        }
        for (int i = 0; i < count; i++)
            free(args[i]);
        record = end;
    }
}

/* ---- ASCII FBX ---- */

static void read_fbx(BimLoader *b, char *text)
{
    for (char *line = text; line && *line; line = strchr(line, '\n'), line = line ? line + 1 : NULL) {
        while (*line == ' ' || *line == '\t')
            line++;
        if (strncmp(line, "Model:", 6) == 0) {
            long long id = 0;
            char name[256] = "", kind[64] = "";
            if (sscanf(line + 6, " %lld, \"Model::%255[^\"]\", \"%63[^\"]\"", &id, name, kind) >= 2) {
                char number[32];
                snprintf(number, sizeof number, "%lld", id);
                BimNode *node = add_node(b, name);
                node->properties[0] = strdup(kind);
                node->properties[1] = strdup(number);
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
                    n = 0;
                }
            }
        }
    }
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

/* The centre of the file's box: nodes carry no geometry of their own here. */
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
