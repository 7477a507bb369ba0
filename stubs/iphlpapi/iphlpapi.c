/*
 * Stand-in for SendARP of Windows' iphlpapi.dll, built as libiphlpapi.so beside DMCStack.dll, where
 * Mono's DllImport of "iphlpapi.dll" finds it. It sends no ARP request: it answers from the ARP
 * table file named by ARP_TABLE (default /proc/net/arp), in the layout of /proc/net/arp.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <arpa/inet.h>

#define NO_ERROR 0
#define ERROR_NOT_FOUND 1168
#define ERROR_BAD_NET_NAME 67
#define ERROR_BUFFER_OVERFLOW 111
#define ATF_COM 0x2

/* DestIP holds the IPv4 address in network byte order, as Windows takes it. */
int SendARP(int DestIP, int SrcIP, unsigned char *pMacAddr, unsigned int *PhyAddrLen)
{
    const char *path = getenv("ARP_TABLE");
    char line[512], ip[64], hwType[32], flags[32], mac[64];
    unsigned int bytes[6];
    struct in_addr entry;
    FILE *table;
    int result = ERROR_BAD_NET_NAME;

    (void)SrcIP;
    if (*PhyAddrLen < 6)
        return ERROR_BUFFER_OVERFLOW;
    table = fopen(path != NULL && *path != '\0' ? path : "/proc/net/arp", "r");
    if (table == NULL)
        return ERROR_NOT_FOUND;
    /* The first line names the columns. */
    if (fgets(line, sizeof line, table) != NULL)
    {
        while (fgets(line, sizeof line, table) != NULL)
        {
            if (sscanf(line, "%63s %31s %31s %63s", ip, hwType, flags, mac) != 4)
                continue;
            if (inet_pton(AF_INET, ip, &entry) != 1 || memcmp(&entry, &DestIP, 4) != 0)
                continue;
            if ((strtoul(flags, NULL, 16) & ATF_COM) == 0
                || sscanf(mac, "%2x:%2x:%2x:%2x:%2x:%2x", &bytes[0], &bytes[1], &bytes[2], &bytes[3], &bytes[4], &bytes[5]) != 6)
                continue;
            for (int i = 0; i < 6; i++)
                pMacAddr[i] = (unsigned char)bytes[i];
            *PhyAddrLen = 6;
            result = NO_ERROR;
            break;
        }
    }
    fclose(table);
    return result;
}
