/* Vervanger voor kernel32.dll onder Mono (Linux): alleen GetVolumeInformationW,
   waarmee Opslag.Serienummer een schijf herkent. Het serienummer is dat van het
   bestandssysteem: uit de UUID in /dev/disk/by-uuid (bij FAT precies het
   Windows-serienummer, bij NTFS de lage 32 bits), anders uit statfs f_fsid,
   anders het apparaatnummer van de mount. */

#include <dirent.h>
#include <stdint.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/vfs.h>

typedef uint16_t WCHAR;

/* De laatste acht hexcijfers van een UUID als getal. */
static uint32_t uit_uuid(const char *uuid)
{
    uint32_t serie = 0;
    int n = 0;
    for (int i = (int)strlen(uuid) - 1; i >= 0 && n < 8; i--)
    {
        char c = uuid[i];
        int w = c >= '0' && c <= '9' ? c - '0'
              : c >= 'a' && c <= 'f' ? c - 'a' + 10
              : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
        if (w < 0) continue;
        serie |= (uint32_t)w << (4 * n++);
    }
    return serie;
}

static int zoek_uuid(dev_t apparaat, uint32_t *serie)
{
    DIR *map = opendir("/dev/disk/by-uuid");
    if (!map) return 0;
    struct dirent *e;
    int gevonden = 0;
    while (!gevonden && (e = readdir(map)) != NULL)
    {
        if (e->d_name[0] == '.') continue;
        char pad[512];
        struct stat st;
        strcpy(pad, "/dev/disk/by-uuid/");
        strncat(pad, e->d_name, sizeof pad - strlen(pad) - 1);
        if (stat(pad, &st) == 0 && S_ISBLK(st.st_mode) && st.st_rdev == apparaat)
        {
            *serie = uit_uuid(e->d_name);
            gevonden = 1;
        }
    }
    closedir(map);
    return gevonden;
}

static void leeg(WCHAR *buffer, uint32_t lengte)
{
    if (buffer && lengte > 0) buffer[0] = 0;
}

int GetVolumeInformationW(const WCHAR *wortel, WCHAR *naam, uint32_t naamLengte,
    uint32_t *serie, uint32_t *maxLengte, uint32_t *vlaggen, WCHAR *systeem, uint32_t systeemLengte)
{
    /* UTF-16 naar UTF-8 (alleen het basisvlak; paden hier zijn gewoon). */
    char pad[4096];
    size_t n = 0;
    for (; wortel && *wortel && n + 4 < sizeof pad; wortel++)
    {
        WCHAR c = *wortel;
        if (c < 0x80) pad[n++] = (char)c;
        else if (c < 0x800) { pad[n++] = (char)(0xC0 | c >> 6); pad[n++] = (char)(0x80 | (c & 0x3F)); }
        else { pad[n++] = (char)(0xE0 | c >> 12); pad[n++] = (char)(0x80 | (c >> 6 & 0x3F)); pad[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    pad[n] = 0;

    struct stat st;
    struct statfs fs;
    if (stat(pad, &st) != 0 || statfs(pad, &fs) != 0) return 0;

    uint32_t s;
    if (!zoek_uuid(st.st_dev, &s))
    {
        int id[2];
        memcpy(id, &fs.f_fsid, sizeof id);
        s = (uint32_t)(id[0] ^ id[1]);
        if (s == 0) s = (uint32_t)st.st_dev;
    }
    if (serie) *serie = s;
    if (maxLengte) *maxLengte = (uint32_t)fs.f_namelen;
    if (vlaggen) *vlaggen = 0;
    leeg(naam, naamLengte);
    leeg(systeem, systeemLengte);
    return 1;
}
