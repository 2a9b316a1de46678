/* Stand-in for the two user32 functions that kiosk mode calls (there is no Windows shell under
   Mono): one taskbar window whose shown/hidden state is kept. Built as libuser32.so. */
#include <string.h>

static int taskbarShown = 1;

int FindWindow(const char *className, const char *windowText)
{
    (void)windowText;
    return (className != NULL && strcmp(className, "Shell_TrayWnd") == 0) ? 1 : 0;
}

int ShowWindow(int hwnd, int command)
{
    int wasShown = taskbarShown;
    if (hwnd == 1)
        taskbarShown = (command != 0);
    return wasShown;
}
