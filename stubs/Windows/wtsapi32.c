/* Stands in for the Windows desktop library wtsapi32.dll, which machines without Windows lack:
 * session notices are accepted, and the session is never locked, so none ever arrives.
 * Only the functions ValraVik.Game calls are here. */
#include <stdint.h>

typedef int BOOL;

BOOL WTSRegisterSessionNotification(uintptr_t hwnd, uint32_t flags) { return hwnd != 0; }
BOOL WTSUnRegisterSessionNotification(uintptr_t hwnd) { return hwnd != 0; }
