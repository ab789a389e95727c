/* Stand-in for the few Windows kernel32.dll calls part 001 makes (DLL loading for the PXI trigger manager, the
   serial agent's COM-port probe, the 32-bit system folder): dlopen/dlsym underneath; the 32-bit (WOW64) system
   folder is the one the setting SYSWOW64_DIR names. */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_CALL_NOT_IMPLEMENTED 120
#define SERIAL_HANDLE_BASE 0x1000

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

/* The serial ports "\\.\COMn" that exist are those ACE_SERIAL_PORTS lists (comma-separated numbers, e.g. "1,3");
   any other name is not found. */
int CreateFile(const char *name, int access, int share, void *security, int disposition, int flags, int template_file)
{
    const char *ports = getenv("ACE_SERIAL_PORTS");
    char *end;
    long port;
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    if (name != 0 && ports != 0 && strncmp(name, "\\\\.\\COM", 7) == 0 && name[7] >= '0' && name[7] <= '9')
    {
        port = strtol(name + 7, &end, 10);
        while (*end == '\0' && *ports != '\0')
        {
            char *next;
            long listed = strtol(ports, &next, 10);
            if (next != ports && listed == port)
            {
                last_error = 0;
                return SERIAL_HANDLE_BASE + (int)port;
            }
            ports = strchr(next, ',') ? strchr(next, ',') + 1 : "";
        }
    }
    last_error = ERROR_FILE_NOT_FOUND;
    return -1;
}

int CloseHandle(int handle)
{
    return handle >= SERIAL_HANDLE_BASE;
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
