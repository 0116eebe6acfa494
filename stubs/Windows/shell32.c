/* Stands in for the Windows desktop library shell32.dll, which machines without Windows lack.
 * The notification area keeps its icons in memory (added, changed, removed; nothing is shown), and
 * no file holds icons to extract. StandInTrayIcon, its own, tells the host which icon a person's
 * click reaches. Only the functions ValraVik.Game calls are here. */
#include <pthread.h>
#include <stdint.h>

typedef int BOOL;
/* The head of NOTIFYICONDATAW: an icon is known by its window and id, and answers with its callback message. */
typedef struct { uint32_t cbSize; uintptr_t hWnd; uint32_t uID, uFlags, uCallbackMessage; } NOTIFYICONDATAW;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { uintptr_t hwnd; uint32_t id, message; } icons[16];
static int icon_count;

/* NIM_ADD 0, NIM_MODIFY 1, NIM_DELETE 2, NIM_SETFOCUS 3, NIM_SETVERSION 4 */
BOOL Shell_NotifyIconW(uint32_t message, const NOTIFYICONDATAW *data)
{
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < icon_count && !(icons[i].hwnd == data->hWnd && icons[i].id == data->uID)) i++;
    BOOL known = i < icon_count, ok = known;
    if (message == 0) {
        ok = !known && icon_count < 16;
        if (ok) { icons[icon_count].hwnd = data->hWnd; icons[icon_count++].id = data->uID; }
    } else if (message == 2 && known) icons[i] = icons[--icon_count];
    if (ok && message <= 1 && (data->uFlags & 1)) icons[i].message = data->uCallbackMessage; /* NIF_MESSAGE */
    pthread_mutex_unlock(&lock);
    return ok;
}

/* The stand-in's own: the icon a click on the notification area reaches, the first one; its id (0
 * without icons), window and callback message. */
uint32_t StandInTrayIcon(uintptr_t *hwnd, uint32_t *callback)
{
    pthread_mutex_lock(&lock);
    uint32_t id = icon_count ? icons[0].id : 0;
    *hwnd = icon_count ? icons[0].hwnd : 0;
    *callback = icon_count ? icons[0].message : 0;
    pthread_mutex_unlock(&lock);
    return id;
}

uint32_t ExtractIconExW(const uint16_t *file, int index, uintptr_t *large, uintptr_t *small, uint32_t count) { return 0; }
