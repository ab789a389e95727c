/* Stand-in for the few Windows kernel32.dll calls part 001 makes (DLL loading for the PXI trigger manager,
   the 32-bit system folder): dlopen/dlsym underneath; this machine has no 32-bit (WOW64) system folder. */
#include <dlfcn.h>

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

/* No 32-bit system folder exists here: fails as it does on a system without one. */
unsigned int GetSystemWow64Directory(char *buffer, unsigned int size)
{
    (void)buffer;
    (void)size;
    last_error = ERROR_CALL_NOT_IMPLEMENTED;
    return 0;
}
