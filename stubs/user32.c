/* Stand-in for the three user32.dll functions that src/Program.cs imports. user32.dll is the
   Windows window API, which Linux lacks: this answers a 1920x1080 primary screen and reports
   success for window moves, as there is no window to move. */

int GetSystemMetrics(int nIndex)
{
    /* SM_CXSCREEN is 0 and SM_CYSCREEN is 1. */
    if (nIndex == 0) return 1920;
    if (nIndex == 1) return 1080;
    return 0;
}

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int X, int Y, int cx, int cy,
                 unsigned int uFlags)
{
    return 1;
}

int SetForegroundWindow(void *hWnd)
{
    return 1;
}
