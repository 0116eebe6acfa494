/* Stands in for the Windows desktop library kernel32.dll, which machines without Windows lack:
 * the process's id and module, and a mains-powered machine without a battery.
 * Only the functions ValraVik.Game calls are here. */
#include <stdint.h>
#include <unistd.h>

typedef int BOOL;
typedef struct {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
    uint32_t BatteryLifeTime, BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

uintptr_t GetModuleHandleW(const uint16_t *name) { return name ? 0 : 0x400000; }
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
uintptr_t GetCurrentProcess(void) { return (uintptr_t)-1; }

BOOL GetSystemPowerStatus(SYSTEM_POWER_STATUS *s)
{
    *s = (SYSTEM_POWER_STATUS){ 1, 128, 255, 0, 0xFFFFFFFFu, 0xFFFFFFFFu }; /* on mains, no system battery, no saver */
    return 1;
}

/* Power throttling (EcoQoS) is accepted; there is no scheduler to tell. */
BOOL SetProcessInformation(uintptr_t process, int information, void *value, uint32_t size) { return 1; }
