/*
 * STAND-IN for user32.dll, for the NoahLinkWirelessUpgrader under Mono on Linux: only the
 * four functions it imports (NativeMethods and the main form's device notification). Mono's
 * Windows Forms draws its windows without user32, so there are no user32 windows here: a
 * broadcast reaches nobody and a message posted to a single window finds none. The build compiles
 * this file with gcc into libuser32.so; the Upgrader's App.config maps user32.dll onto it
 * (<dllmap>).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define HWND_BROADCAST ((void *)(intptr_t)0xffff)
/* RegisterWindowMessage hands out ids from this range, as Windows does. */
#define FIRST_MESSAGE 0xC000
#define LAST_MESSAGE 0xFFFF

static char *registeredNames[LAST_MESSAGE - FIRST_MESSAGE + 1];
static int registeredCount;

/* The same name gives the same id for the life of the process; 0 when the name is empty or the
   range is used up. */
unsigned int RegisterWindowMessage(const char *name)
{
    int i;

    if (name == NULL || name[0] == '\0')
        return 0;
    for (i = 0; i < registeredCount; i++)
    {
        if (strcmp(registeredNames[i], name) == 0)
            return FIRST_MESSAGE + i;
    }
    if (FIRST_MESSAGE + registeredCount > LAST_MESSAGE)
        return 0;
    registeredNames[registeredCount] = strdup(name);
    return FIRST_MESSAGE + registeredCount++;
}

/* A broadcast succeeds (there are no top-level user32 windows to reach); any other window handle
   is not a user32 window. */
int PostMessage(void *window, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    return window == HWND_BROADCAST;
}

/* The filter starts with DEV_BROADCAST_HDR: size, device type, reserved. The handle is a copy of
   the filter; no WM_DEVICECHANGE is ever sent. */
void *RegisterDeviceNotification(void *recipient, const void *notificationFilter, int flags)
{
    int32_t size;
    void *handle;

    if (recipient == NULL || notificationFilter == NULL)
        return NULL;
    memcpy(&size, notificationFilter, sizeof size);
    if (size < 3 * (int32_t)sizeof(int32_t))
        return NULL;
    handle = malloc(size);
    if (handle != NULL)
        memcpy(handle, notificationFilter, size);
    return handle;
}

int UnregisterDeviceNotification(void *handle)
{
    if (handle == NULL)
        return 0;
    free(handle);
    return 1;
}
