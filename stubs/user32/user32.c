/* Stands in for the three calls this program makes into Windows' user32.dll, for running on Mono
 * (Linux, X11), where there is no user32: SetForegroundWindow, GetForegroundWindow, SetWindowPos.
 * Plain stand-in: the window system here is driven by Mono's Windows Forms itself, so these only
 * remember the window last brought to the front and report success. Built by Backend.csproj with
 * gcc and placed beside Backend.exe as libuser32.so and libUser32.so (the code imports both
 * spellings). */

static void *foreground = 0;

int SetForegroundWindow(void *hWnd)
{
    foreground = hWnd;
    return 1;
}

void *GetForegroundWindow(void)
{
    return foreground;
}

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int X, int Y, int cx, int cy, unsigned int uFlags)
{
    (void)hWnd; (void)hWndInsertAfter; (void)X; (void)Y; (void)cx; (void)cy; (void)uFlags;
    return 1;
}
