/* Stand-in for kernel32.dll: the one call the provider makes, LoadLibrary(path), as dlopen. */
#include <dlfcn.h>

__attribute__((visibility("default"))) void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW);
}
