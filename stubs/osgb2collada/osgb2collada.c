/*
 * Stand-in for the OSGB converter (Osgb2Collada.exe), which can not be had here. Run as
 *   Osgb2Collada.exe <source folder> <target folder> <metadata file> <AUTH:SRID>
 * it lists the source folder's .osgb tiles (in all its subfolders), prints "Writing <tile>" for each
 * and, once all are done, writes <target>/LODTreeExport.xml: a tile per .osgb, the SRS it is given and the origin
 * (SRSOrigin) of the metadata file. It does not read the OSGB data: each tile gets a plain model, a
 * 20 m cube (OBJ) placed by the tile's grid numbers in its name (Tile_+001_-002 is 100 m east and
 * 200 m south of the origin), or one after another when the name has none.
 * Exits 1, writing nothing, when the source folder can not be read. Built by the ThreeDML build
 * with gcc.
 */
#define _XOPEN_SOURCE 700
#include <ftw.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>

#define TILE_SPACING 100.0
#define HALF_SIZE 10.0

static char **tiles;
static int tileCount, tileCapacity;

static int collect(const char *path, const struct stat *info, int type, struct FTW *ftw)
{
    (void)info;
    (void)ftw;
    size_t length = strlen(path);
    if (type == FTW_F && length > 5 && strcasecmp(path + length - 5, ".osgb") == 0) {
        if (tileCount == tileCapacity) {
            tileCapacity = tileCapacity ? tileCapacity * 2 : 16;
            tiles = realloc(tiles, (size_t)tileCapacity * sizeof(char *));
        }
        tiles[tileCount++] = strdup(path);
    }
    return 0;
}

static int compare(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* The text of the first <name>...</name> element in the file, or NULL. */
static char *element(const char *file, const char *name)
{
    FILE *f = fopen(file, "rb");
    if (f == NULL)
        return NULL;
    static char text[65536];
    size_t n = fread(text, 1, sizeof text - 1, f);
    text[n] = 0;
    fclose(f);
    char open[64], close[64];
    snprintf(open, sizeof open, "<%s>", name);
    snprintf(close, sizeof close, "</%s>", name);
    char *start = strstr(text, open), *end = start ? strstr(start, close) : NULL;
    if (end == NULL)
        return NULL;
    start += strlen(open);
    *end = 0;
    return strdup(start);
}

static void write_cube(const char *path)
{
    FILE *f = fopen(path, "w");
    for (int i = 0; i < 8; i++)
        fprintf(f, "v %g %g %g\n", i & 1 ? HALF_SIZE : -HALF_SIZE, i & 2 ? HALF_SIZE : -HALF_SIZE, i & 4 ? HALF_SIZE : -HALF_SIZE);
    fclose(f);
}

int main(int argc, char **argv)
{
    if (argc < 5) {
        fprintf(stderr, "usage: %s <source folder> <target folder> <metadata file> <AUTH:SRID>\n", argv[0]);
        return 1;
    }
    const char *source = argv[1], *target = argv[2], *metadata = argv[3], *srs = argv[4];
    struct stat info;
    if (stat(source, &info) != 0 || !S_ISDIR(info.st_mode) || nftw(source, collect, 16, FTW_PHYS) != 0) {
        fprintf(stderr, "Can not read the folder %s\n", source);
        return 1;
    }
    qsort(tiles, (size_t)tileCount, sizeof(char *), compare);
    mkdir(target, 0755);

    double origin[3] = {0, 0, 0};
    char *srsOrigin = element(metadata, "SRSOrigin");
    if (srsOrigin)
        sscanf(srsOrigin, "%lf,%lf,%lf", &origin[0], &origin[1], &origin[2]);

    char path[8192], part[8192];
    snprintf(part, sizeof part, "%s/LODTreeExport.xml.part", target);
    FILE *index = fopen(part, "w");
    if (index == NULL) {
        fprintf(stderr, "Can not write %s\n", part);
        return 1;
    }
    fprintf(index, "<LODTreeExport>\n  <ModelOriginMode>NodeCenter</ModelOriginMode>\n  <SRS>%s</SRS>\n"
                   "  <Local x=\"%.10g\" y=\"%.10g\" z=\"%.10g\"/>\n", srs, origin[0], origin[1], origin[2]);
    for (int i = 0; i < tileCount; i++) {
        printf("Writing %s\n", tiles[i]);
        fflush(stdout);
        const char *name = strrchr(tiles[i], '/') ? strrchr(tiles[i], '/') + 1 : tiles[i];
        int gx = i, gy = 0;
        const char *grid = strstr(name, "Tile_");
        if (grid == NULL || sscanf(grid, "Tile_%d_%d", &gx, &gy) != 2) {
            gx = i;
            gy = 0;
        }
        snprintf(path, sizeof path, "%s/Tile_%d", target, i);
        mkdir(path, 0755);
        snprintf(path, sizeof path, "%s/Tile_%d/model.obj", target, i);
        write_cube(path);
        snprintf(path, sizeof path, "%s/Tile_%d/Tile_%d.xml", target, i, i);
        FILE *tile = fopen(path, "w");
        fprintf(tile, "<LODTreeExport><NumNodes>1</NumNodes><Tile><Node><Center x=\"%g\" y=\"%g\" z=\"0\"/>"
                      "<Radius>%g</Radius><MinRange>%g</MinRange><ModelPath>model.obj</ModelPath></Node></Tile></LODTreeExport>\n",
                gx * TILE_SPACING, gy * TILE_SPACING, HALF_SIZE * 1.7320508, HALF_SIZE * 1.7320508 * 8);
        fclose(tile);
        fprintf(index, "  <Tile path=\"Tile_%d/Tile_%d.xml\"/>\n", i, i);
    }
    fprintf(index, "</LODTreeExport>\n");
    fclose(index);
    snprintf(path, sizeof path, "%s/LODTreeExport.xml", target);
    return rename(part, path) == 0 ? 0 : 1;
}
