/*
 * Stand-in for the one call the library makes into Windows' user32.dll.
 * The Excel stand-in hands out the id of its stand-in process as the window handle,
 * so the handle is the process id.
 */
int GetWindowThreadProcessId(int hWnd, int *lpdwProcessId)
{
    if (lpdwProcessId)
        *lpdwProcessId = hWnd;
    return hWnd;
}
