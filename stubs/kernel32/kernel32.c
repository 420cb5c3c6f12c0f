/*
 * Stand-in for Windows' kernel32.dll, with only the calls a Pro series job makes through 020
 * ValreDex/NativeMethods: LoadLibrary, GetProcAddress and FreeLibrary (BaseDll loading the vendor's
 * HardwareService.dll) and GetNativeSystemInfo (the FW update choosing its build by processor
 * architecture). LoadLibrary loads the named library's stand-in from the program folder, the one
 * this library lies in: "<name>.so", as the test project builds each stand-in. Any other kernel32
 * import (021 CreateFileW, 027 OpenProcess...) is absent here, as the whole DLL was before: its
 * callers catch the failure or never run off Windows. Built for Linux by the test project; on
 * Windows the real DLL is used. Strings arrive as UTF-8 (the default ANSI marshalling off Windows).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* SYSTEM_INFO: only the processor architecture is answered. */
typedef struct {
    uint16_t processor_architecture, reserved;
    uint32_t page_size;
    void *minimum_application_address, *maximum_application_address;
    uintptr_t active_processor_mask;
    uint32_t number_of_processors, processor_type, allocation_granularity;
    uint16_t processor_level, processor_revision;
} SYSTEM_INFO;

void *LoadLibrary(const char *name)
{
    Dl_info self;
    char path[4096];
    const char *slash;
    if (!name || !dladdr((void *)LoadLibrary, &self) || !self.dli_fname) return NULL;
    slash = strrchr(self.dli_fname, '/');
    if (snprintf(path, sizeof path, "%.*s%s.so", slash ? (int)(slash - self.dli_fname + 1) : 0, self.dli_fname, name) >= (int)sizeof path)
        return NULL;
    return dlopen(path, RTLD_NOW | RTLD_LOCAL);
}

void *GetProcAddress(void *module, const char *name)
{
    return module && name ? dlsym(module, name) : NULL;
}

int32_t FreeLibrary(void *module)
{
    return module && dlclose(module) == 0;
}

void GetNativeSystemInfo(SYSTEM_INFO *info)
{
    memset(info, 0, sizeof *info);
#if defined(__x86_64__)
    info->processor_architecture = 9;       /* PROCESSOR_ARCHITECTURE_AMD64 */
#elif defined(__aarch64__)
    info->processor_architecture = 12;      /* PROCESSOR_ARCHITECTURE_ARM64 */
#elif defined(__i386__)
    info->processor_architecture = 0;       /* PROCESSOR_ARCHITECTURE_INTEL */
#elif defined(__arm__)
    info->processor_architecture = 5;       /* PROCESSOR_ARCHITECTURE_ARM */
#else
    info->processor_architecture = 0xFFFF;  /* PROCESSOR_ARCHITECTURE_UNKNOWN */
#endif
}
