/* Stand-in for Windows' advapi32.dll on Linux (ASSCService, see README): only OpenProcessToken,
 * GetTokenInformation (TokenUser) and ConvertSidToStringSid. A process's token carries its effective uid
 * from /proc/<pid>/status; its user SID is Samba's form for a Unix user, S-1-22-1-<uid>. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "winapi.h"

#define TokenUser 1

typedef struct {
    uint8_t Revision;
    uint8_t SubAuthorityCount;
    uint8_t IdentifierAuthority[6];
    uint32_t SubAuthority[2];
} SID;

typedef struct {
    void *Sid;
    uint32_t Attributes;
} TOKEN_USER;

int32_t OpenProcessToken(void *ProcessHandle, uint32_t DesiredAccess, void **TokenHandle)
{
    stub_handle *p = ProcessHandle, *t;
    char path[48], line[256];
    unsigned int real, effective;
    int found = 0;
    FILE *f;

    (void)DesiredAccess;
    if (p == NULL || p->type != HANDLE_PROCESS || TokenHandle == NULL) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    snprintf(path, sizeof(path), "/proc/%d/status", (int)p->pid);
    f = fopen(path, "r");
    if (f == NULL) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    while (!found && fgets(line, sizeof(line), f) != NULL)
        found = sscanf(line, "Uid: %u %u", &real, &effective) == 2;
    fclose(f);
    if (!found) {
        errno = ERROR_ACCESS_DENIED;
        return 0;
    }
    t = calloc(1, sizeof(*t));
    if (t == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }
    t->type = HANDLE_TOKEN;
    t->pid = p->pid;
    t->uid = (uid_t)effective;
    *TokenHandle = t;
    return 1;
}

int32_t GetTokenInformation(void *TokenHandle, int32_t TokenInformationClass, void *TokenInformation,
                            uint32_t TokenInformationLength, uint32_t *ReturnLength)
{
    stub_handle *t = TokenHandle;
    TOKEN_USER *user = TokenInformation;
    SID *sid;

    if (t == NULL || t->type != HANDLE_TOKEN) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (TokenInformationClass != TokenUser) {
        errno = ERROR_NOT_SUPPORTED;
        return 0;
    }
    if (ReturnLength != NULL)
        *ReturnLength = sizeof(TOKEN_USER) + sizeof(SID);
    if (TokenInformation == NULL || TokenInformationLength < sizeof(TOKEN_USER) + sizeof(SID)) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    sid = (SID *)(user + 1);
    memset(sid, 0, sizeof(*sid));
    sid->Revision = 1;
    sid->SubAuthorityCount = 2;
    sid->IdentifierAuthority[5] = 22; /* S-1-22: Unix users and groups */
    sid->SubAuthority[0] = 1;         /* S-1-22-1: Unix users */
    sid->SubAuthority[1] = (uint32_t)t->uid;
    user->Sid = sid;
    user->Attributes = 0;
    return 1;
}

/* The string is freed with LocalFree, as on Windows. */
int32_t ConvertSidToStringSid(void *Sid, char **StringSid)
{
    const uint8_t *s = Sid;
    uint64_t authority = 0;
    size_t size, len;
    char *out;
    int i;

    if (s == NULL || StringSid == NULL || s[0] != 1) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    for (i = 2; i < 8; i++)
        authority = (authority << 8) | s[i];
    size = 32 + 11 * (size_t)s[1];
    out = malloc(size);
    if (out == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }
    if (authority >> 32)
        len = (size_t)snprintf(out, size, "S-1-0x%012llX", (unsigned long long)authority);
    else
        len = (size_t)snprintf(out, size, "S-1-%llu", (unsigned long long)authority);
    for (i = 0; i < s[1]; i++) {
        uint32_t sub;
        memcpy(&sub, s + 8 + 4 * i, sizeof(sub));
        len += (size_t)snprintf(out + len, size - len, "-%u", sub);
    }
    *StringSid = out;
    return 1;
}
