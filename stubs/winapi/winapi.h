/* Stand-in shared by the Linux replacements of kernel32.dll and advapi32.dll (ASSCService, see README):
 * the HANDLE that OpenProcess/OpenProcessToken give out and CloseHandle frees. Error codes are the Win32
 * ones; they are left in errno, which .NET reads for Marshal.GetLastWin32Error on Linux. */
#ifndef WINAPI_STUB_H
#define WINAPI_STUB_H
#include <stdint.h>
#include <sys/types.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

#define HANDLE_PROCESS 0x434f5250u /* "PROC" */
#define HANDLE_TOKEN 0x4e4b4f54u   /* "TOKN" */

typedef struct {
    uint32_t type;
    pid_t pid;   /* HANDLE_PROCESS: the process */
    uid_t uid;   /* HANDLE_TOKEN: the user the process runs as */
} stub_handle;

#endif
