/*
 * Stand-in for the 3DML engine ("terra"), which can not be had here. It does the engine's work in a
 * plain form, computing from its input:
 * - models are streams of its own format: "TMS1", a uint32 vertex count, then x,y,z doubles in
 *   metres about the model centre, Y up;
 * - Terra3DMLConvert2XPLMulti reads a model from ModelData, or from the file at the path (Wavefront
 *   OBJ "v" lines, COLLADA positions (a Z_UP file's Z is the height and its Y north, as in IFC), or
 *   its own stream for .xpl3), or, for a path "<file>|<n>", node n's points from an IFC (Z up) or
 *   FBX (Y up) file through the BIM loader stand-in
 *   (stubs/bimloader, linked as libBimLoader.so beside this library), scales and rotates it, puts the
 *   centre into the target projection (PROJ from Debian) and returns one model with its box, its
 *   resolution (the side of the footprint square each vertex stands for), and, when it is given
 *   classification entries, its footprint as WKB and the count of its vertices that no
 *   classification polygon covers; a request with an empty path and no model data (a tree node
 *   without a model) gets one output without a stream at the (reprojected) centre;
 * - Terra3DMLMergeModels joins the inputs' vertices about the new centre, thinned to the resolution,
 *   and centres the result on its box (newDimensions: offsets to the box in metres, then the centre);
 * - the index tree is kept as nodes and its blob is the (ASCII) XML that Terra3DMLIndexExportXml hands
 *   back as UTF-16.
 * Built by the ThreeDML build with gcc as libterra.so.
 */
#include <ctype.h>
#include <math.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* The few PROJ entry points used, declared here so that only the runtime library is needed. */
typedef struct { double v[4]; } PJ_COORD;
typedef void PJ;
typedef void PJ_CONTEXT;
PJ_CONTEXT *proj_context_create(void);
void proj_context_destroy(PJ_CONTEXT *ctx);
PJ *proj_create_crs_to_crs(PJ_CONTEXT *ctx, const char *source, const char *target, void *area);
PJ *proj_normalize_for_visualization(PJ_CONTEXT *ctx, const PJ *obj);
PJ_COORD proj_trans(PJ *p, int direction, PJ_COORD coord);
PJ *proj_destroy(PJ *p);

#define METRES_PER_DEGREE 111319.49079327358
#define TERRA_ERROR_NO_MODEL 57u

#pragma pack(push, 4)
typedef struct {
    double CenterX, CenterY, CenterZ, Yaw, Pitch, Roll, ScaleX, ScaleY, ScaleZ;
    const uint16_t *SourceProjection;
    const uint16_t *TargetProjection;
    const uint8_t *ModelData;
    uint32_t ModelDataLength;
} ModelGeo3DML;

typedef struct {
    const uint8_t *PolygonWKB;
    uint32_t PolygonLength;
    int64_t FeatureId;
    uint32_t LayerId;
    double Tolerance;
} FeatureInfo3DML;

typedef struct {
    int32_t ImageQuality;
    int32_t DuplicateFaces;
    double Size2Cut;
    double CutOverlap;
    int32_t DoSimplify;
} Loader3DSettings;

typedef struct {
    double MinX, MinY, MinZ, MaxX, MaxY, MaxZ, CenterX, CenterY, CenterZ, Resolution;
} MeshInfo3DML;

typedef struct {
    uint8_t *stream;
    int32_t streamSize;
    void *ReleaseXplItem;
    uint32_t UnCategorizedTrianglesCount;
    uint8_t *RotatedBoxWKB;
    int32_t RotatedBoxWKBSize;
    void *ReleaseWKBItem;
    MeshInfo3DML *MeshInfo;
} Model3DMLOut;

typedef struct {
    const uint8_t *ModelData;
    uint32_t ModelDataLength;
    double X, Y, Z;
} ModelData3DML;
#pragma pack(pop)

/* ---- vertices ---- */

typedef struct {
    double *xyz;
    size_t count, capacity;
} Vertices;

static void add_vertex(Vertices *v, double x, double y, double z)
{
    if (v->count == v->capacity) {
        v->capacity = v->capacity ? v->capacity * 2 : 64;
        v->xyz = realloc(v->xyz, v->capacity * 3 * sizeof(double));
    }
    v->xyz[v->count * 3] = x;
    v->xyz[v->count * 3 + 1] = y;
    v->xyz[v->count * 3 + 2] = z;
    v->count++;
}

static int read_stream(const uint8_t *data, size_t size, Vertices *v)
{
    uint32_t count;
    if (data == NULL || size < 8 || memcmp(data, "TMS1", 4) != 0)
        return 0;
    memcpy(&count, data + 4, 4);
    if (size < 8 + (size_t)count * 24)
        return 0;
    for (uint32_t i = 0; i < count; i++) {
        double p[3];
        memcpy(p, data + 8 + (size_t)i * 24, 24);
        add_vertex(v, p[0], p[1], p[2]);
    }
    return 1;
}

static uint8_t *write_stream(const Vertices *v, int32_t *size)
{
    uint32_t count = (uint32_t)v->count;
    *size = (int32_t)(8 + v->count * 24);
    uint8_t *data = malloc((size_t)*size);
    memcpy(data, "TMS1", 4);
    memcpy(data + 4, &count, 4);
    memcpy(data + 8, v->xyz, v->count * 24);
    return data;
}

static char *read_file(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return NULL;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *text = malloc((size_t)length + 1);
    *size = fread(text, 1, (size_t)length, f);
    text[*size] = 0;
    fclose(f);
    return text;
}

static void read_obj(const char *text, Vertices *v)
{
    for (const char *line = text; line && *line; line = strchr(line, '\n'), line = line ? line + 1 : NULL) {
        double x, y, z;
        if (line[0] == 'v' && line[1] == ' ' && sscanf(line + 2, "%lf %lf %lf", &x, &y, &z) == 3)
            add_vertex(v, x, y, z);
    }
}

/* The positions float_array of the first mesh (the first float_array when none is named so). */
static void read_collada(const char *text, Vertices *v)
{
    const char *array = NULL;
    for (const char *a = strstr(text, "<float_array"); a; a = strstr(a + 1, "<float_array")) {
        const char *end = strchr(a, '>');
        if (array == NULL)
            array = a;
        if (end) {
            for (const char *p = a; p < end; p++) {
                if (strncasecmp(p, "position", 8) == 0) {
                    array = a;
                    goto found;
                }
            }
        }
    }
found:
    if (array == NULL)
        return;
    int z_up = strstr(text, "<up_axis>Z_UP</up_axis>") != NULL;
    char *p = strchr(array, '>') + 1;
    const char *stop = strstr(p, "</float_array>");
    double c[3];
    int n = 0;
    while (p < stop) {
        char *next;
        double value = strtod(p, &next);
        if (next == p)
            break;
        p = next;
        c[n++] = value;
        if (n == 3) {
            if (z_up)
                add_vertex(v, c[0], c[2], c[1]);
            else
                add_vertex(v, c[0], c[1], c[2]);
            n = 0;
        }
    }
}

static char *utf16_to_utf8(const uint16_t *text)
{
    if (text == NULL)
        return NULL;
    size_t length = 0;
    while (text[length])
        length++;
    char *out = malloc(length * 3 + 1), *o = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) {
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        }
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

static int ends_with(const char *text, const char *suffix)
{
    size_t a = strlen(text), b = strlen(suffix);
    return a >= b && strcasecmp(text + a - b, suffix) == 0;
}

static int read_model_file(const char *path, Vertices *v)
{
    size_t size = 0;
    char *text = read_file(path, &size);
    if (text == NULL)
        return 0;
    if (ends_with(path, ".obj"))
        read_obj(text, v);
    else if (ends_with(path, ".dae"))
        read_collada(text, v);
    else
        read_stream((const uint8_t *)text, size, v);
    free(text);
    return v->count > 0;
}

/* The BIM loader stand-in's entry points used here. */
typedef struct BimLoader BimLoader;
int BimCreateFbxLoader(const uint16_t *filename, const uint16_t *attribXml, uint32_t flags, BimLoader **handle);
void BimDestroyLoader(BimLoader *b);
int BimGetNodePoints(BimLoader *b, int node, const double **xyz);

/* A model path "<file>|<n>" (node n of an IFC or FBX file, as FbxParser names it); 0 when the path is
   not of that form. A node that does not exist, or a file the loader can not open, gives no vertices. */
static int read_bim_node(const uint16_t *path, Vertices *v)
{
    size_t length = 0, bar = 0;
    for (; path != NULL && path[length]; length++)
        if (path[length] == '|')
            bar = length + 1;
    if (bar == 0 || bar == length)
        return 0;
    char *number = utf16_to_utf8(path + bar), *end;
    long node = strtol(number, &end, 10);
    int isNumber = *end == 0;
    free(number);
    if (!isNumber)
        return 0;
    uint16_t *file = calloc(bar, sizeof(uint16_t));
    memcpy(file, path, (bar - 1) * sizeof(uint16_t));
    char *name = utf16_to_utf8(file);
    int zUp = ends_with(name, ".ifc");
    BimLoader *loader = NULL;
    if (BimCreateFbxLoader(file, NULL, 0, &loader) == 0) {
        const double *xyz = NULL;
        int count = BimGetNodePoints(loader, (int)node, &xyz);
        for (int i = 0; i < count; i++) {
            const double *p = xyz + (size_t)i * 3;
            add_vertex(v, p[0], zUp ? p[2] : p[1], zUp ? p[1] : p[2]);
        }
        BimDestroyLoader(loader);
    }
    free(name);
    free(file);
    return 1;
}

/* ---- projections ---- */

/* A WKT whose horizontal part is a geographic coordinate system: coordinates are degrees. */
static int is_geographic(const char *wkt)
{
    if (wkt == NULL)
        return 0;
    while (isspace((unsigned char)*wkt))
        wkt++;
    if (strncmp(wkt, "COMPD_CS", 8) == 0 || strncmp(wkt, "COMPOUNDCRS", 11) == 0) {
        const char *inner = strchr(wkt, ',');
        if (inner == NULL)
            return 0;
        wkt = inner + 1;
        while (isspace((unsigned char)*wkt))
            wkt++;
    }
    return strncmp(wkt, "GEOGCS", 6) == 0 || strncmp(wkt, "GEOGCRS", 7) == 0 || strncmp(wkt, "GEODCRS", 7) == 0;
}

/* Metres per projection unit along X (east) and Z (north) at a latitude. */
static void metres_per_unit(int geographic, double latitude, double *x, double *z)
{
    if (!geographic) {
        *x = *z = 1;
        return;
    }
    double lat = fmax(-89.999999, fmin(latitude, 89.999999)) * M_PI / 180;
    *x = cos(lat) * METRES_PER_DEGREE / sqrt(1 - 0.00669437999014133 * sin(lat) * sin(lat));
    *z = METRES_PER_DEGREE;
}

/* Moves the centre (x east, y height, z north) from one WKT's system into the other's. */
static int reproject(const char *from, const char *to, double *x, double *y, double *z)
{
    if (from == NULL || to == NULL || *from == 0 || *to == 0 || strcmp(from, to) == 0)
        return 1;
    PJ_CONTEXT *ctx = proj_context_create();
    PJ *raw = proj_create_crs_to_crs(ctx, from, to, NULL);
    PJ *p = raw ? proj_normalize_for_visualization(ctx, raw) : NULL;
    int ok = p != NULL;
    if (ok) {
        PJ_COORD c = {{*x, *z, *y, 0}};
        c = proj_trans(p, 1, c);
        ok = !isinf(c.v[0]) && !isnan(c.v[0]);
        if (ok) {
            *x = c.v[0];
            *z = c.v[1];
            *y = c.v[2];
        }
    }
    if (p)
        proj_destroy(p);
    if (raw)
        proj_destroy(raw);
    proj_context_destroy(ctx);
    return ok;
}

/* ---- classification polygons ---- */

typedef struct {
    const uint8_t *p, *end;
    int little;
} WkbReader;

static int wkb_u32(WkbReader *r, uint32_t *value)
{
    if (r->p + 4 > r->end)
        return 0;
    uint8_t b[4];
    memcpy(b, r->p, 4);
    r->p += 4;
    *value = r->little ? (uint32_t)b[0] | b[1] << 8 | b[2] << 16 | (uint32_t)b[3] << 24
                       : (uint32_t)b[3] | b[2] << 8 | b[1] << 16 | (uint32_t)b[0] << 24;
    return 1;
}

static int wkb_double(WkbReader *r, double *value)
{
    if (r->p + 8 > r->end)
        return 0;
    uint8_t b[8];
    for (int i = 0; i < 8; i++)
        b[i] = r->little ? r->p[i] : r->p[7 - i];
    memcpy(value, b, 8);
    r->p += 8;
    return 1;
}

/* Even-odd test of the point against every ring of a (multi)polygon; 1 inside, 0 outside, -1 bad. */
static int wkb_contains(WkbReader *r, double x, double y)
{
    uint32_t type, parts = 1;
    if (r->p >= r->end)
        return -1;
    r->little = *r->p++ == 1;
    if (!wkb_u32(r, &type))
        return -1;
    int dims = (type & 0x80000000u) || (type % 10000) / 1000 == 1 || (type % 10000) / 1000 == 2 ? 3 : 2;
    if ((type % 10000) / 1000 == 3)
        dims = 4;
    type = (type & 0xFFFF) % 1000;
    if (type == 6) {
        if (!wkb_u32(r, &parts))
            return -1;
        int inside = 0;
        for (uint32_t i = 0; i < parts; i++) {
            int result = wkb_contains(r, x, y);
            if (result < 0)
                return -1;
            inside |= result;
        }
        return inside;
    }
    if (type != 3)
        return -1;
    uint32_t rings;
    if (!wkb_u32(r, &rings))
        return -1;
    int inside = 0;
    for (uint32_t ring = 0; ring < rings; ring++) {
        uint32_t points;
        if (!wkb_u32(r, &points))
            return -1;
        double px = 0, py = 0, skip;
        for (uint32_t i = 0; i < points; i++) {
            double qx, qy;
            if (!wkb_double(r, &qx) || !wkb_double(r, &qy))
                return -1;
            for (int d = 2; d < dims; d++)
                if (!wkb_double(r, &skip))
                    return -1;
            if (i > 0 && (py > y) != (qy > y) && x < px + (y - py) * (qx - px) / (qy - py))
                inside = !inside;
            px = qx;
            py = qy;
        }
    }
    return inside;
}

/* ---- engine entry points ---- */

static int initialized;

int Terra3DMLInitialize(int appCode)
{
    (void)appCode;
    initialized++;
    return 0;
}

void Terra3DMLUninitialize(void)
{
    initialized--;
}

static void rotate(double *p, double yaw, double pitch, double roll)
{
    double r = roll * M_PI / 180, t = pitch * M_PI / 180, h = yaw * M_PI / 180;
    double x = p[0], y = p[1], z = p[2];
    /* roll about Z (north), pitch about X (east), yaw clockwise about Y (up) */
    double x1 = x * cos(r) - y * sin(r), y1 = x * sin(r) + y * cos(r), z1 = z;
    double y2 = y1 * cos(t) - z1 * sin(t), z2 = y1 * sin(t) + z1 * cos(t), x2 = x1;
    p[0] = x2 * cos(h) + z2 * sin(h);
    p[1] = y2;
    p[2] = -x2 * sin(h) + z2 * cos(h);
}

uint32_t Terra3DMLConvert2XPLMulti(const uint16_t *path, const ModelGeo3DML *geo, int noClassification,
                                   const FeatureInfo3DML *features, int count, Loader3DSettings *settings,
                                   Model3DMLOut **array, int *size)
{
    (void)settings;
    Vertices v = {0};
    *array = NULL;
    *size = 0;
    int hasData = geo->ModelData != NULL && geo->ModelDataLength > 0;
    int hasModel = hasData || (path != NULL && path[0] != 0);
    if (hasData) {
        read_stream(geo->ModelData, geo->ModelDataLength, &v);
    } else if (!read_bim_node(path, &v)) {
        char *file = utf16_to_utf8(path);
        if (file != NULL)
            read_model_file(file, &v);
        free(file);
    }
    if (v.count == 0 && hasModel) {
        free(v.xyz);
        return TERRA_ERROR_NO_MODEL;
    }

    char *source = utf16_to_utf8(geo->SourceProjection);
    char *target = utf16_to_utf8(geo->TargetProjection);
    double cx = geo->CenterX, cy = geo->CenterY, cz = geo->CenterZ;
    int ok = reproject(source, target, &cx, &cy, &cz);
    int geographic = is_geographic(target ? target : source);
    free(source);
    free(target);
    if (!ok) {
        free(v.xyz);
        return 2;
    }
    if (!hasModel) {
        /* a node without a model: one output without a stream, at its centre, of unknown resolution */
        Model3DMLOut *out = calloc(1, sizeof(Model3DMLOut));
        out->MeshInfo = calloc(1, sizeof(MeshInfo3DML));
        out->MeshInfo->CenterX = cx;
        out->MeshInfo->CenterY = cy;
        out->MeshInfo->CenterZ = cz;
        out->MeshInfo->Resolution = -2;
        *array = out;
        *size = 1;
        return 0;
    }

    /* scale and rotate; the footprint is the model's own X/Z box turned with it */
    double bx0 = INFINITY, bx1 = -INFINITY, bz0 = INFINITY, bz1 = -INFINITY;
    MeshInfo3DML *info = calloc(1, sizeof(MeshInfo3DML));
    info->MinX = info->MinY = info->MinZ = INFINITY;
    info->MaxX = info->MaxY = info->MaxZ = -INFINITY;
    for (size_t i = 0; i < v.count; i++) {
        double *p = v.xyz + i * 3;
        p[0] *= geo->ScaleX;
        p[1] *= geo->ScaleY;
        p[2] *= geo->ScaleZ;
        bx0 = fmin(bx0, p[0]);
        bx1 = fmax(bx1, p[0]);
        bz0 = fmin(bz0, p[2]);
        bz1 = fmax(bz1, p[2]);
        rotate(p, geo->Yaw, geo->Pitch, geo->Roll);
        info->MinX = fmin(info->MinX, p[0]);
        info->MaxX = fmax(info->MaxX, p[0]);
        info->MinY = fmin(info->MinY, p[1]);
        info->MaxY = fmax(info->MaxY, p[1]);
        info->MinZ = fmin(info->MinZ, p[2]);
        info->MaxZ = fmax(info->MaxZ, p[2]);
    }
    info->CenterX = cx;
    info->CenterY = cy;
    info->CenterZ = cz;
    /* the side of the square of footprint each vertex stands for; -2 (can not tell) for a flat one */
    double area = (info->MaxX - info->MinX) * (info->MaxZ - info->MinZ);
    info->Resolution = area > 0 ? sqrt(area / (double)v.count) : -2;

    double mx, mz;
    metres_per_unit(geographic, cz, &mx, &mz);
    /* the footprint: a polygon Z whose corners alternate between the model's lowest and highest
       absolute height, so that its 3-D envelope holds both */
    uint8_t *wkb = malloc(133);
    uint32_t polygon = 1003, one = 1, five = 5;
    wkb[0] = 1;
    memcpy(wkb + 1, &polygon, 4);
    memcpy(wkb + 5, &one, 4);
    memcpy(wkb + 9, &five, 4);
    double corners[5][2] = {{bx0, bz0}, {bx1, bz0}, {bx1, bz1}, {bx0, bz1}, {bx0, bz0}};
    for (int i = 0; i < 5; i++) {
        double p[3] = {corners[i][0], 0, corners[i][1]};
        rotate(p, geo->Yaw, 0, 0);
        double xyz[3] = {cx + p[0] / mx, cz + p[2] / mz, cy + (i % 2 ? info->MaxY : info->MinY)};
        memcpy(wkb + 13 + i * 24, xyz, 24);
    }

    uint32_t uncovered = 0;
    if (count > 0 && !noClassification) {
        for (size_t i = 0; i < v.count; i++) {
            double x = cx + v.xyz[i * 3] / mx, y = cz + v.xyz[i * 3 + 2] / mz;
            int covered = 0;
            for (int f = 0; f < count && !covered; f++) {
                if (features[f].PolygonWKB == NULL)
                    continue;
                WkbReader r = {features[f].PolygonWKB, features[f].PolygonWKB + features[f].PolygonLength, 1};
                covered = wkb_contains(&r, x, y) == 1;
            }
            uncovered += !covered;
        }
    }

    Model3DMLOut *out = calloc(1, sizeof(Model3DMLOut));
    out->stream = write_stream(&v, &out->streamSize);
    out->UnCategorizedTrianglesCount = uncovered;
    if (count > 0) {
        out->RotatedBoxWKB = wkb;
        out->RotatedBoxWKBSize = 133;
    } else {
        free(wkb);
    }
    out->MeshInfo = info;
    free(v.xyz);
    *array = out;
    *size = 1;
    return 0;
}

void Terra3DMLReleaseXplMulti(Model3DMLOut *array, int size)
{
    for (int i = 0; i < size; i++) {
        free(array[i].stream);
        free(array[i].RotatedBoxWKB);
        free(array[i].MeshInfo);
    }
    free(array);
}

typedef struct {
    uint8_t *data;
    int32_t size;
} Xpl;

/* Keeps one vertex per cube of the resolution's size. */
static void thin(Vertices *v, double resolution)
{
    size_t slots = 1;
    while (slots < v->count * 2)
        slots <<= 1;
    int64_t (*cells)[3] = malloc(slots * sizeof *cells);
    char *used = calloc(slots, 1);
    size_t kept = 0;
    for (size_t i = 0; i < v->count; i++) {
        int64_t c[3];
        uint64_t hash = 1469598103934665603ull;
        for (int k = 0; k < 3; k++) {
            c[k] = (int64_t)floor(v->xyz[i * 3 + k] / resolution);
            hash = (hash ^ (uint64_t)c[k]) * 1099511628211ull;
        }
        size_t slot = hash & (slots - 1);
        while (used[slot] && memcmp(cells[slot], c, sizeof c) != 0)
            slot = (slot + 1) & (slots - 1);
        if (used[slot])
            continue;
        used[slot] = 1;
        memcpy(cells[slot], c, sizeof c);
        memmove(v->xyz + kept * 3, v->xyz + i * 3, 3 * sizeof(double));
        kept++;
    }
    v->count = kept;
    free(cells);
    free(used);
}

uint32_t Terra3DMLMergeModels(const ModelData3DML *models, uint32_t count, double resolution, int nonPlanar,
                              uint8_t **stream, uint32_t *size, double *newDimensions, Xpl **xpl,
                              Loader3DSettings *settings)
{
    *stream = NULL;
    *size = 0;
    *xpl = NULL;
    int given = 0;
    for (int i = 0; i < 9; i++)
        given |= newDimensions[i] != 0;
    if (!given && count > 0) {
        for (uint32_t i = 0; i < count; i++) {
            newDimensions[6] += models[i].X / count;
            newDimensions[7] += models[i].Y / count;
            newDimensions[8] += models[i].Z / count;
        }
    }
    double mx, mz;
    metres_per_unit(nonPlanar, newDimensions[8], &mx, &mz);

    Vertices all = {0};
    for (uint32_t m = 0; m < count; m++) {
        Vertices v = {0};
        read_stream(models[m].ModelData, models[m].ModelDataLength, &v);
        double dx = (models[m].X - newDimensions[6]) * mx;
        double dy = models[m].Y - newDimensions[7];
        double dz = (models[m].Z - newDimensions[8]) * mz;
        for (size_t i = 0; i < v.count; i++)
            add_vertex(&all, v.xyz[i * 3] + dx, v.xyz[i * 3 + 1] + dy, v.xyz[i * 3 + 2] + dz);
        free(v.xyz);
    }
    if (all.count == 0)
        return 0;
    if (settings->DoSimplify && resolution > 0)
        thin(&all, resolution);

    for (int k = 0; k < 3; k++) {
        newDimensions[k] = INFINITY;
        newDimensions[k + 3] = -INFINITY;
    }
    for (size_t i = 0; i < all.count; i++) {
        for (int k = 0; k < 3; k++) {
            newDimensions[k] = fmin(newDimensions[k], all.xyz[i * 3 + k]);
            newDimensions[k + 3] = fmax(newDimensions[k + 3], all.xyz[i * 3 + k]);
        }
    }
    /* the merged model is centred on its own box */
    double scale[3] = {mx, 1, mz};
    for (int k = 0; k < 3; k++) {
        double mid = (newDimensions[k] + newDimensions[k + 3]) / 2;
        for (size_t i = 0; i < all.count; i++)
            all.xyz[i * 3 + k] -= mid;
        newDimensions[k] -= mid;
        newDimensions[k + 3] -= mid;
        newDimensions[k + 6] += mid / scale[k];
    }
    Xpl *result = malloc(sizeof(Xpl));
    result->data = write_stream(&all, &result->size);
    free(all.xyz);
    *xpl = result;
    *stream = result->data;
    *size = (uint32_t)result->size;
    return 0;
}

void Terra3DMLReleaseXpl(Xpl *xpl)
{
    if (xpl) {
        free(xpl->data);
        free(xpl);
    }
}

/* ---- index tree ---- */

typedef struct Node {
    struct Node *parent;
    int type; /* 2 data node, 1 link to another tree */
    long long id;
    double center[3], radius, size[3], minRange;
} Node;

typedef struct {
    Node **nodes;
    size_t count, capacity;
    char *xml;
} IndexTree;

IndexTree *Terra3DMLIndexCreate(void)
{
    return calloc(1, sizeof(IndexTree));
}

void Terra3DMLIndexDestroy(IndexTree *tree)
{
    for (size_t i = 0; i < tree->count; i++)
        free(tree->nodes[i]);
    free(tree->nodes);
    free(tree->xml);
    free(tree);
}

static Node *add_node(IndexTree *tree, Node *parent, int type, long long id)
{
    if (tree->count == tree->capacity) {
        tree->capacity = tree->capacity ? tree->capacity * 2 : 16;
        tree->nodes = realloc(tree->nodes, tree->capacity * sizeof(Node *));
    }
    Node *node = calloc(1, sizeof(Node));
    node->parent = parent;
    node->type = type;
    node->id = id;
    tree->nodes[tree->count++] = node;
    free(tree->xml);
    tree->xml = NULL;
    return node;
}

Node *Terra3DMLIndexAddData(IndexTree *tree, Node *parent, long long meshId, double cx, double cy, double cz,
                            float radius, float rx, float ry, float rz, float minRange)
{
    Node *node = add_node(tree, parent, 2, meshId);
    node->center[0] = cx;
    node->center[1] = cy;
    node->center[2] = cz;
    node->radius = radius;
    node->size[0] = rx;
    node->size[1] = ry;
    node->size[2] = rz;
    node->minRange = minRange;
    return node;
}

void Terra3DMLIndexAddTids(IndexTree *tree, Node *parent, const long long *tids, int count)
{
    for (int i = 0; i < count; i++)
        add_node(tree, parent, 1, tids[i]);
}

typedef struct {
    char *text;
    size_t length, capacity;
} Text;

static void append(Text *t, const char *format, ...)
{
    va_list args;
    for (;;) {
        va_start(args, format);
        int n = vsnprintf(t->text + t->length, t->capacity - t->length, format, args);
        va_end(args);
        if ((size_t)n < t->capacity - t->length) {
            t->length += (size_t)n;
            return;
        }
        t->capacity = t->capacity * 2 + (size_t)n + 256;
        t->text = realloc(t->text, t->capacity);
    }
}

static void write_node(const IndexTree *tree, const Node *node, Text *t)
{
    if (node->type == 1) {
        append(t, "<TreeNode><Type>1</Type><Tid>%lld</Tid>", node->id);
    } else {
        append(t, "<TreeNode><Type>2</Type><Fid>%lld</Fid><Center_x>%.17g</Center_x><Center_y>%.17g</Center_y>"
                  "<Center_z>%.17g</Center_z><Radius>%.9g</Radius><SizeDiv2_x>%.9g</SizeDiv2_x>"
                  "<SizeDiv2_y>%.9g</SizeDiv2_y><SizeDiv2_z>%.9g</SizeDiv2_z><MinRange>%.9g</MinRange>",
               node->id, node->center[0], node->center[1], node->center[2], node->radius, node->size[0],
               node->size[1], node->size[2], node->minRange);
    }
    for (size_t i = 0; i < tree->count; i++)
        if (tree->nodes[i]->parent == node)
            write_node(tree, tree->nodes[i], t);
    append(t, "</TreeNode>");
}

/* The tree as XML: its root node, or a node without data holding the roots when there are several. */
static const char *tree_xml(IndexTree *tree)
{
    if (tree->xml == NULL) {
        Text t = {0};
        size_t roots = 0;
        for (size_t i = 0; i < tree->count; i++)
            roots += tree->nodes[i]->parent == NULL;
        if (roots != 1)
            append(&t, "<TreeNode>");
        for (size_t i = 0; i < tree->count; i++)
            if (tree->nodes[i]->parent == NULL)
                write_node(tree, tree->nodes[i], &t);
        if (roots != 1)
            append(&t, "</TreeNode>");
        tree->xml = t.text;
    }
    return tree->xml;
}

uint32_t Terra3DMLIndexGetBlobSize(IndexTree *tree)
{
    return tree->count == 0 ? 0 : (uint32_t)strlen(tree_xml(tree));
}

uint32_t Terra3DMLIndexWriteBlobData(IndexTree *tree, uint8_t *buffer)
{
    uint32_t size = Terra3DMLIndexGetBlobSize(tree);
    if (size > 0)
        memcpy(buffer, tree_xml(tree), size);
    return size;
}

/* The blob's XML as UTF-16; the returned block is freed with Terra3DMLXmlDelete. */
uint16_t *Terra3DMLIndexExportXml(const uint8_t *data, uint32_t size, uint16_t **xml)
{
    const char *empty = "<TreeNode />";
    if (size == 0) {
        data = (const uint8_t *)empty;
        size = (uint32_t)strlen(empty);
    }
    uint16_t *text = malloc(((size_t)size + 1) * sizeof(uint16_t));
    for (uint32_t i = 0; i < size; i++)
        text[i] = data[i];
    text[size] = 0;
    *xml = text;
    return text;
}

void Terra3DMLXmlDelete(uint16_t *xml)
{
    free(xml);
}
