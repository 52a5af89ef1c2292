/* Stand-in for the two user32.dll calls the window drag makes, so Mono finds them as libuser32.so
   beside the exe. No Windows window manager is behind it: each call reports success and moves nothing. */
#include <stdint.h>

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
