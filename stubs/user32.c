/*
 * Stand-in for Windows' user32.dll, which Mono does not have: only GetSystemMenu and EnableMenuItem,
 * which the setup menu calls to gray its close command. No window menu exists here, so there is no
 * menu to give and no item to change.
 */
#include <stddef.h>

void *GetSystemMenu(void *hWnd, int bRevert)
{
    return NULL;
}

int EnableMenuItem(void *hMenu, int uIDEnableItem, int uEnable)
{
    /* -1: the menu item does not exist. */
    return -1;
}
