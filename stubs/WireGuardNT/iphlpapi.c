/* Stand-in for the Windows IP Helper API (iphlpapi.dll): the one function NorvaDexTunnelService
 * calls, answered from the adapters the wireguard.dll stand-in keeps in
 * $NORVADEX_HOST_DIR/wireguard-adapters; each call goes to host.log. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#define NO_ERROR 0
#define ERROR_FILE_NOT_FOUND 2

uint32_t ConvertInterfaceLuidToIndex(const uint64_t *luid, uint32_t *index)
{
    const char *dir = getenv("NORVADEX_HOST_DIR");
    char path[4096], line[256];
    uint32_t ifindex, up, result = ERROR_FILE_NOT_FOUND;
    uint64_t l;
    if (!dir || !*dir) dir = "/tmp/norvadex-host";
    snprintf(path, sizeof path, "%s/wireguard-adapters", dir);
    FILE *f = fopen(path, "r");
    while (f && fgets(line, sizeof line, f))
    {
        if (sscanf(line, "%u %lx %u", &ifindex, &l, &up) == 3 && l == *luid)
        {
            *index = ifindex;
            result = NO_ERROR;
            break;
        }
    }
    if (f) fclose(f);

    snprintf(path, sizeof path, "%s/host.log", dir);
    FILE *log = fopen(path, "a");
    if (log)
    {
        if (result == NO_ERROR) fprintf(log, "iphlpapi.dll: ConvertInterfaceLuidToIndex 0x%016lx -> %u\n", *luid, *index);
        else fprintf(log, "iphlpapi.dll: ConvertInterfaceLuidToIndex 0x%016lx -> not found\n", *luid);
        fclose(log);
    }
    return result;
}
