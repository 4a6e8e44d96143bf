/* Stand-in for Windows' user32.dll: answers from the window table named by USER32_WINDOWS and logs the calls
   that set something to the file named by USER32_LOG. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct { long long handle, parent; int pid, x, y, width, height, visible, minimized; } Window;

static Window windows[256];
static int count;
static long long foreground;

/* Reads the table afresh at every call, so that a running program sees each change. */
static void load(void) {
    char line[256];
    FILE *table = getenv("USER32_WINDOWS") ? fopen(getenv("USER32_WINDOWS"), "r") : NULL;
    count = 0;
    foreground = 0;
    while (table && count < 256 && fgets(line, sizeof line, table)) {
        Window *w = &windows[count];
        if (sscanf(line, "foreground %lld", &foreground) == 1) continue;
        if (sscanf(line, "%lld %d %lld %d %d %d %d %d %d", &w->handle, &w->pid, &w->parent, &w->x, &w->y, &w->width, &w->height, &w->visible, &w->minimized) == 9) count++;
    }
    if (table) fclose(table);
}

static Window *find(intptr_t handle) {
    load();
    for (int i = 0; i < count; i++) if (windows[i].handle == handle) return &windows[i];
    return NULL;
}

static void record(const char *format, ...) {
    va_list arguments;
    FILE *log = getenv("USER32_LOG") ? fopen(getenv("USER32_LOG"), "a") : NULL;
    if (!log) return;
    va_start(arguments, format);
    vfprintf(log, format, arguments);
    va_end(arguments);
    fclose(log);
}

intptr_t GetForegroundWindow(void) { load(); return foreground; }

unsigned GetWindowThreadProcessId(intptr_t handle, unsigned *pid) {
    Window *w = find(handle);
    *pid = w ? w->pid : 0;
    return *pid;
}

/* GA_ROOT, the only flag asked for */
intptr_t GetAncestor(intptr_t handle, unsigned flags) {
    Window *w = find(handle);
    while (w && w->parent) w = find(handle = w->parent);
    return w ? handle : 0;
}

int EnumWindows(int (*callback)(intptr_t, intptr_t), intptr_t parameter) {
    long long top[256];
    int found = 0;
    load();
    for (int i = 0; i < count; i++) if (!windows[i].parent) top[found++] = windows[i].handle;
    for (int i = 0; i < found; i++) if (!callback(top[i], parameter)) return 0;
    return 1;
}

int GetClientRect(intptr_t handle, int rect[4]) {
    Window *w = find(handle);
    if (w) { rect[0] = rect[1] = 0; rect[2] = w->width; rect[3] = w->height; }
    return w != NULL;
}

int ClientToScreen(intptr_t handle, int point[2]) {
    Window *w = find(handle);
    if (w) { point[0] += w->x; point[1] += w->y; }
    return w != NULL;
}

int IsWindowVisible(intptr_t handle) { Window *w = find(handle); return w && w->visible; }

int IsIconic(intptr_t handle) { Window *w = find(handle); return w && w->minimized; }

intptr_t SetWindowLongPtrW(intptr_t handle, int index, intptr_t value) {
    record("SetWindowLongPtrW %ld %d %ld\n", (long)handle, index, (long)value);
    return 0;
}

#ifndef NO_DPI_CONTEXT
int SetProcessDpiAwarenessContext(intptr_t context) { record("SetProcessDpiAwarenessContext %ld\n", (long)context); return 1; }
#endif

int SetProcessDPIAware(void) { record("SetProcessDPIAware\n"); return 1; }
