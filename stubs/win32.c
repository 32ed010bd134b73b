/*
 * Linux stand-in for the user32 and winmm functions that src/Interop imports, so the click engine
 * runs off Windows. It keeps a virtual cursor, one virtual foreground window and the state of the
 * mouse buttons, and records every button event that SendInput receives. The test project builds
 * it as libuser32.dll.so and libwinmm.dll.so, the names .NET probes for "user32.dll" and
 * "winmm.dll". The Stub* functions let tests set and read that state.
 */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct {
    uint32_t type;
    struct { int32_t dx, dy; uint32_t mouse_data, flags, time; uintptr_t extra_info; } mi;
} INPUT;

#define MAX_EVENTS 65536

static POINT cursor;
static intptr_t window = 0x10;
static RECT window_rect = { 100, 100, 900, 700 };
static uint32_t events[MAX_EVENTS];
static int event_count;
static int held_buttons;
static int timer_periods;

int SetCursorPos(int x, int y) { cursor.x = x; cursor.y = y; return 1; }

int GetCursorPos(POINT *point) { *point = cursor; return 1; }

intptr_t GetForegroundWindow(void) { return window; }

int IsWindow(intptr_t hwnd) { return hwnd != 0 && hwnd == window; }

int GetWindowRect(intptr_t hwnd, RECT *rect)
{
    if (!IsWindow(hwnd)) return 0;
    *rect = window_rect;
    return 1;
}

/* The client area starts at the window's top-left corner: the virtual window has no frame. */
int ClientToScreen(intptr_t hwnd, POINT *point)
{
    if (!IsWindow(hwnd)) return 0;
    point->x += window_rect.left;
    point->y += window_rect.top;
    return 1;
}

int ScreenToClient(intptr_t hwnd, POINT *point)
{
    if (!IsWindow(hwnd)) return 0;
    point->x -= window_rect.left;
    point->y -= window_rect.top;
    return 1;
}

intptr_t WindowFromPoint(POINT point)
{
    int inside = point.x >= window_rect.left && point.x < window_rect.right
        && point.y >= window_rect.top && point.y < window_rect.bottom;
    return inside ? window : 0;
}

/* Button flags: left down 0x02 / up 0x04, right 0x08 / 0x10, middle 0x20 / 0x40. */
uint32_t SendInput(uint32_t count, INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        uint32_t flags = inputs[i].mi.flags;
        for (int button = 0; button < 3; button++) {
            uint32_t down = 0x02u << (2 * button);
            if (flags & down) held_buttons |= 1 << button;
            if (flags & (down << 1)) held_buttons &= ~(1 << button);
        }
        if (event_count < MAX_EVENTS) events[event_count++] = flags;
    }
    return count;
}

uint32_t timeBeginPeriod(uint32_t period) { (void)period; timer_periods++; return 0; }

uint32_t timeEndPeriod(uint32_t period) { (void)period; timer_periods--; return 0; }

void StubSetWindow(intptr_t hwnd, int left, int top, int right, int bottom)
{
    window = hwnd;
    window_rect = (RECT){ left, top, right, bottom };
}

void StubReset(void) { event_count = 0; held_buttons = 0; }

int StubEventCount(void) { return event_count; }

uint32_t StubEventFlags(int index) { return index >= 0 && index < event_count ? events[index] : 0; }

int StubHeldButtons(void) { return held_buttons; }

int StubTimerPeriods(void) { return timer_periods; }
