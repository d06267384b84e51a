/* Stand-in for Windows' kernel32.dll on Linux (ASSCService, see README): only OpenProcess, CloseHandle and
 * LocalFree, which ASSCService's pinvoke/Kernel32.cs declares. A process handle names a process in /proc. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include "winapi.h"

void *OpenProcess(uint32_t dwDesiredAccess, int32_t bInheritHandle, uint32_t dwProcessId)
{
    char path[32];
    struct stat st;
    stub_handle *h;

    (void)dwDesiredAccess;
    (void)bInheritHandle;
    snprintf(path, sizeof(path), "/proc/%u", dwProcessId);
    if (dwProcessId == 0 || stat(path, &st) != 0) {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    h = calloc(1, sizeof(*h));
    if (h == NULL) {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return NULL;
    }
    h->type = HANDLE_PROCESS;
    h->pid = (pid_t)dwProcessId;
    return h;
}

int32_t CloseHandle(void *hObject)
{
    stub_handle *h = hObject;

    if (h == NULL || (h->type != HANDLE_PROCESS && h->type != HANDLE_TOKEN)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    h->type = 0;
    free(h);
    return 1;
}

void *LocalFree(void *hMem)
{
    free(hMem);
    return NULL;
}
