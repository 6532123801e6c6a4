/* Stand-in for the Windows loader (kernel32.dll) on Linux: the three calls that
 * NativeLibrary imports, over dlopen, dlsym and dlclose. Built as kernel32.dll.so,
 * the name .NET loads for DllImport("kernel32.dll"). */
#include <dlfcn.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
