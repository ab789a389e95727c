/* Stand-in for the few Windows kernel32.dll calls part 001 makes (DLL loading for the PXI trigger manager,
   the 32-bit system folder): dlopen/dlsym underneath; the 32-bit (WOW64) system folder is the one the setting
   SYSWOW64_DIR names. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_CALL_NOT_IMPLEMENTED 120

static __thread int last_error;

void *LoadLibrary(const char *path)
{
    void *handle = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    last_error = handle ? 0 : ERROR_MOD_NOT_FOUND;
    return handle;
}

int FreeLibrary(void *handle)
{
    return handle != 0 && dlclose(handle) == 0;
}

void *GetProcAddress(void *handle, const char *name)
{
    void *symbol = handle ? dlsym(handle, name) : 0;
    last_error = symbol ? 0 : ERROR_PROC_NOT_FOUND;
    return symbol;
}

int GetLastError(void)
{
    return last_error;
}

/* The 32-bit system folder of SYSWOW64_DIR: its length, or the size it needs when the buffer is too small; without the
   setting it fails as it does on a system without one. */
unsigned int GetSystemWow64Directory(char *buffer, unsigned int size)
{
    const char *folder = getenv("SYSWOW64_DIR");
    unsigned int length = folder ? (unsigned int)strlen(folder) : 0;
    last_error = folder ? 0 : ERROR_CALL_NOT_IMPLEMENTED;
    if (folder == NULL) return 0;
    if (buffer == 0 || size <= length) return length + 1;
    memcpy(buffer, folder, length + 1);
    return length;
}
