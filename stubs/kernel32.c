/*
 * Stand-in for the two kernel32 calls that HealthBasics makes, GlobalMemoryStatusEx and
 * GetSystemPowerStatus, computed from this Linux machine: memory from sysinfo and
 * /proc/meminfo, power from /sys/class/power_supply. The build makes it libkernel32.so beside
 * the program, and kernel32.config maps kernel32.dll to it for Mono.
 */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/sysinfo.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
        ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    uint32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    struct sysinfo info;
    if (status == NULL || status->dwLength != sizeof *status || sysinfo(&info) != 0) return 0;
    uint64_t unit = info.mem_unit, total = info.totalram * unit;
    uint64_t available = (info.freeram + info.bufferram) * unit;
    /* MemAvailable also counts cache the kernel can reclaim, as Windows counts standby memory. */
    char line[128];
    unsigned long long kib;
    FILE *meminfo = fopen("/proc/meminfo", "r");
    while (meminfo != NULL && fgets(line, sizeof line, meminfo) != NULL)
        if (sscanf(line, "MemAvailable: %llu kB", &kib) == 1) available = (uint64_t)kib * 1024;
    if (meminfo != NULL) fclose(meminfo);
    if (available > total) available = total;
    status->dwMemoryLoad = total == 0 ? 0 : (uint32_t)((total - available) * 100 / total);
    status->ullTotalPhys = total;
    status->ullAvailPhys = available;
    status->ullTotalPageFile = total + info.totalswap * unit;
    status->ullAvailPageFile = available + info.freeswap * unit;
    status->ullTotalVirtual = status->ullAvailVirtual = (uint64_t)1 << 47;
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

/* Copies the first line of /sys/class/power_supply/<name>/<field> into value, or returns 0. */
static int read_field(const char *name, const char *field, char *value, size_t size)
{
    char path[512];
    snprintf(path, sizeof path, "/sys/class/power_supply/%s/%s", name, field);
    FILE *file = fopen(path, "r");
    if (file == NULL) return 0;
    int read = fgets(value, (int)size, file) != NULL;
    fclose(file);
    if (read) value[strcspn(value, "\n")] = 0;
    return read;
}

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *status)
{
    if (status == NULL) return 0;
    int battery = 0, charging = 0, online = -1, percent = -1;
    char value[64];
    DIR *supplies = opendir("/sys/class/power_supply");
    struct dirent *entry;
    while (supplies != NULL && (entry = readdir(supplies)) != NULL) {
        if (entry->d_name[0] == '.' || !read_field(entry->d_name, "type", value, sizeof value)) continue;
        if (strcmp(value, "Mains") == 0 && read_field(entry->d_name, "online", value, sizeof value))
            online = value[0] == '1';
        /* A battery scoped to a device, such as a mouse, is not a system battery. */
        if (strcmp(value, "Battery") != 0) continue;
        if (read_field(entry->d_name, "scope", value, sizeof value) && strcmp(value, "Device") == 0) continue;
        battery = 1;
        if (read_field(entry->d_name, "capacity", value, sizeof value)) sscanf(value, "%d", &percent);
        if (read_field(entry->d_name, "status", value, sizeof value) && strcmp(value, "Charging") == 0) charging = 1;
    }
    if (supplies != NULL) closedir(supplies);
    status->ACLineStatus = online < 0 ? 255 : (uint8_t)online;
    status->BatteryFlag = !battery ? 128 : percent < 0 ? 255
        : (uint8_t)((percent > 66 ? 1 : percent < 5 ? 4 : percent < 33 ? 2 : 0) | (charging ? 8 : 0));
    status->BatteryLifePercent = percent < 0 || percent > 100 ? 255 : (uint8_t)percent;
    status->SystemStatusFlag = 0;
    status->BatteryLifeTime = status->BatteryFullLifeTime = 0xFFFFFFFF;
    return 1;
}
