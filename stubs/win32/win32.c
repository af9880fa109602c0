/*
 * Stand-in for the Windows host: the kernel32, user32, shell32, dwmapi and gdi32 calls that
 * ixteVia's DllImport lines declare, for running under Mono on Linux. Mono's dllmap (src/App.config)
 * points those DLL names at this library. Each call answers as Windows does when it succeeds: the
 * console calls report an attached console (so the console modes write to the terminal they were
 * started from), window, hotkey and thumbnail calls report success, and no window is touched.
 */
#include <stdint.h>

typedef int BOOL;
typedef int32_t HRESULT;
typedef void *HANDLE;

#define TRUE 1
#define S_OK 0

/* A non-null value standing for "a window exists"; it is never dereferenced. */
static HANDLE const PRESENT = (HANDLE)(intptr_t)1;

/* kernel32 */
BOOL AttachConsole(int32_t processId) { (void)processId; return TRUE; }
BOOL AllocConsole(void) { return TRUE; }
BOOL FreeConsole(void) { return TRUE; }
HANDLE GetConsoleWindow(void) { return PRESENT; }

/* shell32 */
HRESULT SetCurrentProcessExplicitAppUserModelID(const uint16_t *appId) { (void)appId; return S_OK; }

/* user32 */
BOOL SetForegroundWindow(HANDLE window) { (void)window; return TRUE; }
BOOL ShowWindow(HANDLE window, int32_t command) { (void)window; (void)command; return TRUE; }
HANDLE FindWindow(const char *className, const char *windowName) { (void)className; (void)windowName; return PRESENT; }
BOOL RegisterHotKey(HANDLE window, int32_t id, uint32_t modifiers, uint32_t key) { (void)window; (void)id; (void)modifiers; (void)key; return TRUE; }
BOOL UnregisterHotKey(HANDLE window, int32_t id) { (void)window; (void)id; return TRUE; }
intptr_t SendMessage(HANDLE window, uint32_t message, intptr_t wParam, intptr_t lParam) { (void)window; (void)message; (void)wParam; (void)lParam; return 0; }

/* dwmapi */
HRESULT DwmSetWindowAttribute(HANDLE window, int32_t attribute, const int32_t *value, int32_t size) { (void)window; (void)attribute; (void)value; (void)size; return S_OK; }
HRESULT DwmSetIconicThumbnail(HANDLE window, HANDLE bitmap, int32_t flags) { (void)window; (void)bitmap; (void)flags; return S_OK; }
HRESULT DwmSetIconicLivePreviewBitmap(HANDLE window, HANDLE bitmap, const void *clientPoint, int32_t flags) { (void)window; (void)bitmap; (void)clientPoint; (void)flags; return S_OK; }
HRESULT DwmInvalidateIconicBitmaps(HANDLE window) { (void)window; return S_OK; }

/* gdi32 */
BOOL DeleteObject(HANDLE object) { (void)object; return TRUE; }
