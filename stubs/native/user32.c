/* Stand-in for the user32.dll calls of Utray's NativeWin32: a desktop with no other top-level windows. */
int GetDesktopWindow(void) { return 1; }
int GetWindow(int hwnd, int cmd) { return 0; }
int IsWindowVisible(int hwnd) { return 0; }
int GetWindowText(int hwnd, void *text, int max) { return 0; }
int FindWindow(const void *cls, const void *title) { return 0; }
int SetForegroundWindow(int hwnd) { return 0; }
