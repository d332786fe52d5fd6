/*
 * Plain stand-in for Windows kernel32's GlobalMemoryStatusEx, for running Maincrampf under Mono.
 * Mono maps kernel32.dll to its own process, so this library, put in LD_PRELOAD, is found there.
 * Only the total physical memory, which PerformanceDefaults.Detect reads, is filled, from sysinfo(2).
 */
#include <stdint.h>
#include <sys/sysinfo.h>

struct memory_status {
    uint32_t length, load;
    uint64_t total_physical, available_physical, total_page_file, available_page_file,
        total_virtual, available_virtual, available_extended_virtual;
};

int GlobalMemoryStatusEx(struct memory_status *status) {
    struct sysinfo info;
    if (sysinfo(&info) != 0) return 0;
    status->total_physical = (uint64_t)info.totalram * info.mem_unit;
    return 1;
}
