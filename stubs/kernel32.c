/* Working replacement, for Linux, of the four kernel32 calls that SA2FastDeath imports.
   The handle is the process id; memory moves with process_vm_readv and process_vm_writev. */
#define _GNU_SOURCE
#include <signal.h>
#include <stdint.h>
#include <sys/uio.h>

void *OpenProcess(int dwDesiredAccess, int bInheritHandle, int dwProcessId)
{
    return kill(dwProcessId, 0) == 0 ? (void *)(intptr_t)dwProcessId : 0;
}

/* A process id holds nothing open, so there is nothing to release. */
int CloseHandle(void *hObject)
{
    return hObject != 0;
}

static int moveMemory(int hProcess, int lpBaseAddress, void *lpBuffer, int dwSize, int *lpCount, int write)
{
    struct iovec local = { lpBuffer, (size_t)dwSize };
    struct iovec remote = { (void *)(uintptr_t)(unsigned)lpBaseAddress, (size_t)dwSize };
    ssize_t moved = write ? process_vm_writev(hProcess, &local, 1, &remote, 1, 0)
                          : process_vm_readv(hProcess, &local, 1, &remote, 1, 0);
    *lpCount = moved > 0 ? (int)moved : 0;
    return moved == dwSize;
}

int ReadProcessMemory(int hProcess, int lpBaseAddress, void *lpBuffer, int dwSize, int *lpNumberOfBytesRead)
{
    return moveMemory(hProcess, lpBaseAddress, lpBuffer, dwSize, lpNumberOfBytesRead, 0);
}

int WriteProcessMemory(int hProcess, int lpBaseAddress, void *lpBuffer, int dwSize, int *lpNumberOfBytesWritten)
{
    return moveMemory(hProcess, lpBaseAddress, lpBuffer, dwSize, lpNumberOfBytesWritten, 1);
}
