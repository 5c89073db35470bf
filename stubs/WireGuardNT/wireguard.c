/* Stand-in for WireGuardNT's wireguard.dll on a Windows host: a plain Linux shared object
 * (built as wireguard.dll, soname wireguard.dll) with the functions NorvaDexTunnelService calls.
 * Adapters are kept in $NORVADEX_HOST_DIR/wireguard-adapters until closed (the helper can't stay
 * up here, see README), and every call, with the configuration it was given, goes to host.log. */
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define MAX_ADAPTERS 32
/* WireGuardNT's struct sizes (wireguard.h); the offsets used below are theirs too. */
#define INTERFACE_SIZE 80
#define PEER_SIZE 136
#define ALLOWED_IP_SIZE 24

typedef struct { uint32_t ifindex; uint64_t luid; uint32_t up; char name[128]; } adapter;

static void host_path(char *out, size_t n, const char *file)
{
    const char *dir = getenv("NORVADEX_HOST_DIR");
    if (!dir || !*dir) dir = "/tmp/norvadex-host";
    mkdir(dir, 0755);
    snprintf(out, n, "%s/%s", dir, file);
}

static void host_log(const char *fmt, ...)
{
    char path[4096];
    host_path(path, sizeof path, "host.log");
    FILE *f = fopen(path, "a");
    if (!f) return;
    va_list ap;
    va_start(ap, fmt);
    fputs("wireguard.dll: ", f);
    vfprintf(f, fmt, ap);
    fputc('\n', f);
    va_end(ap);
    fclose(f);
}

static int load(adapter *list)
{
    char path[4096], line[256];
    int n = 0;
    host_path(path, sizeof path, "wireguard-adapters");
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (n < MAX_ADAPTERS && fgets(line, sizeof line, f))
    {
        adapter *a = &list[n];
        int used = 0;
        if (sscanf(line, "%u %lx %u %n", &a->ifindex, &a->luid, &a->up, &used) < 3) continue;
        snprintf(a->name, sizeof a->name, "%s", line + used);
        a->name[strcspn(a->name, "\n")] = 0;
        n++;
    }
    fclose(f);
    return n;
}

static int save(const adapter *list, int n)
{
    char path[4096];
    host_path(path, sizeof path, "wireguard-adapters");
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    for (int i = 0; i < n; i++)
        fprintf(f, "%u %lx %u %s\n", list[i].ifindex, list[i].luid, list[i].up, list[i].name);
    fclose(f);
    return 1;
}

static int find(const adapter *list, int n, const char *name)
{
    for (int i = 0; i < n; i++)
        if (strcmp(list[i].name, name) == 0) return i;
    return -1;
}

/* .NET hands CharSet.Unicode strings over as UTF-16. */
static void from_utf16(const uint16_t *s, char *out, size_t n)
{
    size_t o = 0;
    for (; *s && o + 4 < n; s++)
    {
        uint16_t c = *s;
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | (c >> 6 & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

static void hex(const uint8_t *p, size_t n, char *out)
{
    for (size_t i = 0; i < n; i++) sprintf(out + 2 * i, "%02x", p[i]);
}

static uint32_t u32(const uint8_t *p) { uint32_t v; memcpy(&v, p, 4); return v; }
static uint16_t u16(const uint8_t *p) { uint16_t v; memcpy(&v, p, 2); return v; }

static adapter *handle_of(const adapter *a)
{
    adapter *h = malloc(sizeof *h);
    if (h) *h = *a;
    return h;
}

void *WireGuardCreateAdapter(const uint16_t *name16, const uint16_t *type16, const uint8_t *guid)
{
    adapter list[MAX_ADAPTERS + 1];
    char name[128], type[128];
    from_utf16(name16, name, sizeof name);
    from_utf16(type16, type, sizeof type);
    int n = load(list);
    if (!*name || strlen(name) >= 127 || n >= MAX_ADAPTERS) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    if (find(list, n, name) >= 0) { host_log("WireGuardCreateAdapter %s -> already exists", name); errno = ERROR_ALREADY_EXISTS; return NULL; }

    /* Interface indexes count up past the ones in use, as Windows hands them out; the LUID holds
     * IF_TYPE_PROP_VIRTUAL (53) and the net LUID index. */
    uint32_t ifindex = 50;
    for (int i = 0; i < n; i++)
        if (list[i].ifindex >= ifindex) ifindex = list[i].ifindex + 1;
    adapter *a = &list[n];
    a->ifindex = ifindex;
    a->luid = (53ULL << 48) | ((uint64_t)ifindex << 24);
    a->up = 0;
    snprintf(a->name, sizeof a->name, "%s", name);
    if (!save(list, n + 1)) return NULL; /* errno from fopen */
    char g[33];
    hex(guid, 16, g);
    host_log("WireGuardCreateAdapter %s type %s guid %s -> ifIndex %u LUID 0x%016lx", name, type, g, ifindex, a->luid);
    return handle_of(a);
}

void *WireGuardOpenAdapter(const uint16_t *name16)
{
    adapter list[MAX_ADAPTERS];
    char name[128];
    from_utf16(name16, name, sizeof name);
    int n = load(list), i = find(list, n, name);
    if (i < 0) { host_log("WireGuardOpenAdapter %s -> not found", name); errno = ERROR_FILE_NOT_FOUND; return NULL; }
    host_log("WireGuardOpenAdapter %s -> ifIndex %u", name, list[i].ifindex);
    return handle_of(&list[i]);
}

void WireGuardCloseAdapter(adapter *h)
{
    if (!h) return;
    adapter list[MAX_ADAPTERS];
    int n = load(list), i = find(list, n, h->name);
    if (i >= 0)
    {
        list[i] = list[n - 1];
        save(list, n - 1);
    }
    host_log("WireGuardCloseAdapter %s -> removed", h->name);
    free(h);
}

int WireGuardSetAdapterState(adapter *h, uint32_t state)
{
    adapter list[MAX_ADAPTERS];
    int n = load(list), i = find(list, n, h->name);
    if (i < 0 || state > 1) { errno = ERROR_INVALID_PARAMETER; return 0; }
    list[i].up = state;
    if (!save(list, n)) return 0;
    host_log("WireGuardSetAdapterState %s %s", h->name, state ? "Up" : "Down");
    return 1;
}

void WireGuardGetAdapterLUID(adapter *h, uint64_t *luid)
{
    *luid = h->luid;
    host_log("WireGuardGetAdapterLUID %s -> 0x%016lx", h->name, h->luid);
}

/* Walks the buffer the way WireGuardNT does: the interface, then each peer followed by its
 * allowed IPs; a buffer shorter than what its counts announce is refused. */
int WireGuardSetConfiguration(adapter *h, const uint8_t *config, uint32_t bytes)
{
    char buf[2 * 4096 + 1], key[65];
    if (bytes < INTERFACE_SIZE || bytes > 4096) { errno = ERROR_INVALID_PARAMETER; return 0; }
    uint32_t peers = u32(config + 72);
    size_t at = INTERFACE_SIZE;
    for (uint32_t p = 0; p < peers; p++)
    {
        if (at + PEER_SIZE > bytes) { errno = ERROR_INVALID_PARAMETER; return 0; }
        at += PEER_SIZE + (size_t)u32(config + at + 128) * ALLOWED_IP_SIZE;
        if (at > bytes) { errno = ERROR_INVALID_PARAMETER; return 0; }
    }

    hex(config, bytes, buf);
    host_log("WireGuardSetConfiguration %s %u bytes: %s", h->name, bytes, buf);
    hex(config + 6, 32, key);
    host_log("  interface flags 0x%x listen-port %u private-key %s peers %u",
             u32(config), u16(config + 4), key, peers);
    at = INTERFACE_SIZE;
    for (uint32_t p = 0; p < peers; p++)
    {
        const uint8_t *peer = config + at, *ep = peer + 76;
        uint32_t ips = u32(peer + 128);
        hex(peer + 8, 32, key);
        host_log("  peer flags 0x%x public-key %s keepalive %u endpoint family %u %u.%u.%u.%u:%u allowed-ips %u",
                 u32(peer), key, u16(peer + 72), u16(ep), ep[4], ep[5], ep[6], ep[7], ep[2] << 8 | ep[3], ips);
        at += PEER_SIZE;
        for (uint32_t i = 0; i < ips; i++, at += ALLOWED_IP_SIZE)
        {
            const uint8_t *ip = config + at;
            host_log("  allowed-ip family %u %u.%u.%u.%u/%u", u16(ip + 16), ip[0], ip[1], ip[2], ip[3], ip[18]);
        }
    }
    return 1;
}
