/* Stands for user32.dll, shell32.dll, ntdll.dll and iphlpapi.dll on Linux, where Windows is not there.
 * stubs/start builds this one file into libuser32.so, libshell32.so, libntdll.so and libiphlpapi.so;
 * Mono loads them for the program's [DllImport]s. Each call answers as a Windows with nothing there
 * would: no hotkey, no foreground window, no display mode, an empty recycle bin, no process table,
 * no TCP table. */
#include <stdint.h>
#include <string.h>

typedef void *HWND;

/* user32 */
int RegisterHotKey(HWND hwnd, int id, unsigned mods, unsigned key) { return 0; }
int UnregisterHotKey(HWND hwnd, int id) { return 0; }
HWND GetForegroundWindow(void) { return 0; }
unsigned GetWindowThreadProcessId(HWND hwnd, unsigned *pid) { if (pid) *pid = 0; return 0; }
int EnumDisplaySettings(const char *device, int mode, void *devmode) { return 0; }
int EnumDisplaySettingsA(const char *device, int mode, void *devmode) { return 0; }

/* shell32 */
typedef struct { int32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;
int SHQueryRecycleBin(const void *root, SHQUERYRBINFO *info) { info->i64Size = 0; info->i64NumItems = 0; return 0; }
int SHQueryRecycleBinW(const void *root, SHQUERYRBINFO *info) { return SHQueryRecycleBin(root, info); }
int SHEmptyRecycleBin(HWND hwnd, const void *root, unsigned flags) { return 0; }
int SHEmptyRecycleBinW(HWND hwnd, const void *root, unsigned flags) { return 0; }
/* QUNS_ACCEPTS_NOTIFICATIONS: nothing full-screen. */
int SHQueryUserNotificationState(int *state) { *state = 5; return 0; }

/* ntdll: STATUS_NOT_IMPLEMENTED, so no process table. */
int NtQuerySystemInformation(int cls, void *buffer, int length, int *needed) { if (needed) *needed = 0; return (int)0xC0000002; }

/* iphlpapi: an empty TCP table (size 0 on the first ask, no rows after). */
int GetExtendedTcpTable(void *table, int *size, int sort, int family, int tableClass, int reserved)
{
    if (!table || *size < 4) { *size = 0; return 87; /* ERROR_INVALID_PARAMETER */ }
    memset(table, 0, 4);
    return 0;
}
