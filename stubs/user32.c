/* Stand-in for the two members of the Windows user32.dll that MainForm calls (libuser32.so, found
   through LD_LIBRARY_PATH). The Windows desktop that moves the borderless window is not rebuilt:
   ReleaseCapture reports success and SendMessage returns 0, so the drag code runs to its end. */
#include <stddef.h>

int ReleaseCapture(void) { return 1; }

void *SendMessage(void *hwnd, int msg, void *wparam, void *lparam) { return NULL; }
