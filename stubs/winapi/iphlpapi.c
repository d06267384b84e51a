/* Stand-in for Windows' iphlpapi.dll on Linux (ASSCService, see README): only GetExtendedTcpTable for the
 * TCP_TABLE_OWNER_PID_* classes, read from /proc/net/tcp and /proc/net/tcp6; the owning process of a socket
 * is the first process under /proc/<pid>/fd that holds its inode (0 when none is found, as for sockets no
 * process holds any more). Rows come in the kernel's order (bOrder is not applied). */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <arpa/inet.h>
#include "winapi.h"

#define WIN_AF_INET 2
#define WIN_AF_INET6 23
#define TCP_TABLE_OWNER_PID_LISTENER 3
#define TCP_TABLE_OWNER_PID_CONNECTIONS 4
#define TCP_TABLE_OWNER_PID_ALL 5
#define MIB_TCP_STATE_LISTEN 2

typedef struct {
    uint32_t dwState, dwLocalAddr, dwLocalPort, dwRemoteAddr, dwRemotePort, dwOwningPid;
} MIB_TCPROW_OWNER_PID;

typedef struct {
    uint8_t ucLocalAddr[16];
    uint32_t dwLocalScopeId, dwLocalPort;
    uint8_t ucRemoteAddr[16];
    uint32_t dwRemoteScopeId, dwRemotePort, dwState, dwOwningPid;
} MIB_TCP6ROW_OWNER_PID;

typedef struct {
    uint32_t local[4], remote[4];
    unsigned int localPort, remotePort, state;
    unsigned long inode;
    uint32_t pid;
} conn;

/* Linux TCP states (include/net/tcp_states.h, 1..11) as MIB_TCP_STATE. */
static const uint32_t mib_state[] = { 0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9 };

static int read_table(const char *path, int v6, int tableClass, conn **out, size_t *count)
{
    char line[512];
    size_t cap = 0;
    FILE *f = fopen(path, "r");

    *out = NULL;
    *count = 0;
    if (f == NULL)
        return errno == ENOENT ? 0 : -1;
    if (fgets(line, sizeof(line), f) == NULL) { /* header */
        fclose(f);
        return 0;
    }
    while (fgets(line, sizeof(line), f) != NULL) {
        conn c;
        int n;
        memset(&c, 0, sizeof(c));
        if (v6)
            n = sscanf(line, " %*u: %8x%8x%8x%8x:%x %8x%8x%8x%8x:%x %x %*s %*s %*s %*u %*u %lu", &c.local[0],
                       &c.local[1], &c.local[2], &c.local[3], &c.localPort, &c.remote[0], &c.remote[1],
                       &c.remote[2], &c.remote[3], &c.remotePort, &c.state, &c.inode) == 12;
        else
            n = sscanf(line, " %*u: %8x:%x %8x:%x %x %*s %*s %*s %*u %*u %lu", &c.local[0], &c.localPort,
                       &c.remote[0], &c.remotePort, &c.state, &c.inode) == 6;
        if (!n || c.state >= sizeof(mib_state) / sizeof(mib_state[0]))
            continue;
        c.state = mib_state[c.state];
        if ((tableClass == TCP_TABLE_OWNER_PID_LISTENER && c.state != MIB_TCP_STATE_LISTEN)
            || (tableClass == TCP_TABLE_OWNER_PID_CONNECTIONS && c.state == MIB_TCP_STATE_LISTEN))
            continue;
        if (*count == cap) {
            conn *grown = realloc(*out, (cap = cap ? cap * 2 : 64) * sizeof(conn));
            if (grown == NULL) {
                fclose(f);
                return -1;
            }
            *out = grown;
        }
        (*out)[(*count)++] = c;
    }
    fclose(f);
    return 0;
}

static void find_owners(conn *c, size_t count)
{
    DIR *proc = opendir("/proc");
    struct dirent *p;
    size_t left = 0, i;

    for (i = 0; i < count; i++)
        left += c[i].inode != 0;
    while (proc != NULL && left > 0 && (p = readdir(proc)) != NULL) {
        char path[600], link[64];
        DIR *fds;
        struct dirent *fd;
        unsigned long inode;
        if (!isdigit((unsigned char)p->d_name[0]))
            continue;
        snprintf(path, sizeof(path), "/proc/%s/fd", p->d_name);
        fds = opendir(path);
        while (fds != NULL && (fd = readdir(fds)) != NULL) {
            ssize_t len;
            snprintf(path, sizeof(path), "/proc/%s/fd/%s", p->d_name, fd->d_name);
            len = readlink(path, link, sizeof(link) - 1);
            if (len <= 0)
                continue;
            link[len] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1)
                continue;
            for (i = 0; i < count; i++)
                if (c[i].inode == inode && c[i].pid == 0) {
                    c[i].pid = (uint32_t)strtoul(p->d_name, NULL, 10);
                    left--;
                }
        }
        if (fds != NULL)
            closedir(fds);
    }
    if (proc != NULL)
        closedir(proc);
}

uint32_t GetExtendedTcpTable(void *pTcpTable, uint32_t *pdwSize, int32_t bOrder, uint32_t ulAf,
                             int32_t TableClass, uint32_t Reserved)
{
    int v6 = ulAf == WIN_AF_INET6;
    size_t count, rowSize = v6 ? sizeof(MIB_TCP6ROW_OWNER_PID) : sizeof(MIB_TCPROW_OWNER_PID), need, i;
    uint8_t *rows;
    conn *c;

    (void)bOrder;
    if (pdwSize == NULL || Reserved != 0 || (ulAf != WIN_AF_INET && !v6))
        return ERROR_INVALID_PARAMETER;
    if (TableClass < TCP_TABLE_OWNER_PID_LISTENER || TableClass > TCP_TABLE_OWNER_PID_ALL)
        return ERROR_NOT_SUPPORTED;
    if (read_table(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", v6, TableClass, &c, &count) != 0)
        return ERROR_NOT_ENOUGH_MEMORY;
    need = sizeof(uint32_t) + count * rowSize;
    if (pTcpTable == NULL || *pdwSize < need) {
        *pdwSize = (uint32_t)need;
        free(c);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    find_owners(c, count);
    *(uint32_t *)pTcpTable = (uint32_t)count;
    rows = (uint8_t *)pTcpTable + sizeof(uint32_t);
    for (i = 0; i < count; i++) {
        if (v6) {
            MIB_TCP6ROW_OWNER_PID *r = (MIB_TCP6ROW_OWNER_PID *)(rows + i * rowSize);
            memset(r, 0, sizeof(*r));
            memcpy(r->ucLocalAddr, c[i].local, 16); /* the kernel prints each 32-bit word as held in memory */
            memcpy(r->ucRemoteAddr, c[i].remote, 16);
            r->dwLocalPort = htons((uint16_t)c[i].localPort);
            r->dwRemotePort = htons((uint16_t)c[i].remotePort);
            r->dwState = c[i].state;
            r->dwOwningPid = c[i].pid;
        } else {
            MIB_TCPROW_OWNER_PID *r = (MIB_TCPROW_OWNER_PID *)(rows + i * rowSize);
            r->dwState = c[i].state;
            r->dwLocalAddr = c[i].local[0];
            r->dwLocalPort = htons((uint16_t)c[i].localPort);
            r->dwRemoteAddr = c[i].remote[0];
            r->dwRemotePort = htons((uint16_t)c[i].remotePort);
            r->dwOwningPid = c[i].pid;
        }
    }
    free(c);
    return 0;
}
