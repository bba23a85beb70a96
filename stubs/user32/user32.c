/*
 * Stand-in for user32.dll and dwmapi.dll under Mono: the exports that src/Native.cs imports, built
 * by gcc into libuser32.so and libdwmapi.so beside the exe. Hotkeys are kept per window and id, and
 * a key combination already registered is refused as Windows does; window longs (the extended
 * style) are kept per window and index. Key presses cannot be delivered from here.
 */
#include <stdint.h>

#define MOD_NOREPEAT 0x4000u
#define SLOTS 64

static struct { intptr_t hwnd; int id; unsigned mods, vk, used; } hotkeys[SLOTS];
static struct { intptr_t hwnd; int index, value, used; } longs[SLOTS];

int RegisterHotKey(intptr_t hwnd, int id, unsigned mods, unsigned vk) {
    int free = -1;
    mods &= ~MOD_NOREPEAT;
    for (int i = 0; i < SLOTS; i++) {
        if (!hotkeys[i].used) { if (free < 0) free = i; continue; }
        if (hotkeys[i].mods == mods && hotkeys[i].vk == vk) return 0;
    }
    if (free < 0) return 0;
    hotkeys[free].hwnd = hwnd; hotkeys[free].id = id; hotkeys[free].mods = mods;
    hotkeys[free].vk = vk; hotkeys[free].used = 1;
    return 1;
}

int UnregisterHotKey(intptr_t hwnd, int id) {
    for (int i = 0; i < SLOTS; i++)
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) { hotkeys[i].used = 0; return 1; }
    return 0;
}

static int slot(intptr_t hwnd, int index) {
    int free = -1;
    for (int i = 0; i < SLOTS; i++) {
        if (longs[i].used && longs[i].hwnd == hwnd && longs[i].index == index) return i;
        if (!longs[i].used && free < 0) free = i;
    }
    if (free >= 0) { longs[free].hwnd = hwnd; longs[free].index = index; longs[free].value = 0; longs[free].used = 1; }
    return free;
}

int GetWindowLong(intptr_t hwnd, int index) {
    int i = slot(hwnd, index);
    return i < 0 ? 0 : longs[i].value;
}

int SetWindowLong(intptr_t hwnd, int index, int value) {
    int i = slot(hwnd, index), old;
    if (i < 0) return 0;
    old = longs[i].value;
    longs[i].value = value;
    return old;
}

int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t wparam, intptr_t lparam) { return 0; }
int SetLayeredWindowAttributes(intptr_t hwnd, unsigned key, unsigned char alpha, unsigned flags) { return 1; }
int DwmExtendFrameIntoClientArea(intptr_t hwnd, const int *margins) { return 0; }
