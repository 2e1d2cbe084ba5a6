/*
 * Stand-in for WinINet's InternetGetConnectedState (wininet.dll), built by the WindowsHost
 * project into libwininet.dll.so, the name .NET on Linux probes for [DllImport("wininet.dll")].
 * The machine is connected over its LAN when /proc/net/route has a default route that is up
 * (destination 00000000); otherwise it is offline.
 */
#include <stdio.h>

#define INTERNET_CONNECTION_LAN 0x02
#define INTERNET_CONNECTION_OFFLINE 0x20
#define RTF_UP 0x0001

static int has_default_route(void)
{
    char line[512];
    char iface[64];
    unsigned int destination;
    unsigned int flags;
    int found = 0;
    FILE *routes = fopen("/proc/net/route", "r");

    if (routes == NULL)
    {
        return 0;
    }
    /* the first line is the column header */
    if (fgets(line, sizeof line, routes) != NULL)
    {
        while (!found && fgets(line, sizeof line, routes) != NULL)
        {
            if (sscanf(line, "%63s %x %*x %x", iface, &destination, &flags) == 3
                && destination == 0 && (flags & RTF_UP) != 0)
            {
                found = 1;
            }
        }
    }
    fclose(routes);
    return found;
}

/* BOOL InternetGetConnectedState(LPDWORD lpdwFlags, DWORD dwReserved) */
int InternetGetConnectedState(int *lpdwFlags, int dwReserved)
{
    int connected = has_default_route();

    (void)dwReserved;
    if (lpdwFlags != NULL)
    {
        *lpdwFlags = connected ? INTERNET_CONNECTION_LAN : INTERNET_CONNECTION_OFFLINE;
    }
    return connected;
}
