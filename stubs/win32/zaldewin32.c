/* Stand-in for the Windows DLLs that the program imports (kernel32, user32, dwmapi, uxtheme, winspool.drv,
 * netapi32, wtsapi32, wintrust) when it runs under Mono on Linux. Mapped by <dllmap> in src/App.config.
 * It exports only the entry points that the code's DllImports name, and each answers as Windows does when the
 * call fails or there is nothing to give (FALSE, NULL, 0, an error code), so the program takes its own failure
 * path, as on a Windows machine without that service. No call here succeeds. */
#include <stddef.h>
#include <stdint.h>

typedef int BOOL;
typedef void *HANDLE;
#define FAILED_HRESULT ((int32_t)0x80004005)      /* E_FAIL */
#define ERROR_NOT_SUPPORTED 50

/* kernel32 */
HANDLE OpenProcess(uint32_t access, BOOL inherit, int pid) { return NULL; }
BOOL QueryFullProcessImageName(HANDLE process, int flags, void *name, int *size) { return 0; }
BOOL CloseHandle(HANDLE handle) { return 0; }

/* user32 */
intptr_t SendMessage(HANDLE window, int message, intptr_t w, intptr_t l) { return 0; }
BOOL DestroyIcon(HANDLE icon) { return 0; }
BOOL SetProcessDPIAware(void) { return 0; }
BOOL SetProcessDpiAwarenessContext(HANDLE context) { return 0; }
BOOL GetLastInputInfo(void *info) { return 0; }

/* dwmapi, uxtheme */
int32_t DwmSetWindowAttribute(HANDLE window, int attribute, void *value, int size) { return FAILED_HRESULT; }
int32_t SetWindowTheme(HANDLE window, const void *app, const void *idList) { return FAILED_HRESULT; }

/* winspool.drv */
BOOL OpenPrinter(const void *name, HANDLE *printer, void *defaults) { if (printer) *printer = NULL; return 0; }
BOOL ClosePrinter(HANDLE printer) { return 0; }
BOOL SetPrinter(HANDLE printer, uint32_t level, void *info, uint32_t command) { return 0; }
BOOL GetPrinter(HANDLE printer, uint32_t level, void *info, uint32_t size, uint32_t *needed) { if (needed) *needed = 0; return 0; }
BOOL SetJob(HANDLE printer, int job, int level, void *info, int command) { return 0; }
BOOL SetDefaultPrinter(const void *name) { return 0; }
BOOL GetDefaultPrinter(void *buffer, int *size) { return 0; }
BOOL DeletePrinter(HANDLE printer) { return 0; }
BOOL DeletePrinterDriverEx(const void *server, const void *environment, const void *driver, uint32_t flags, uint32_t version) { return 0; }

/* netapi32 */
int NetShareEnum(const void *server, int level, HANDLE *buffer, uint32_t max, int *read, int *total, int *resume)
{ if (buffer) *buffer = NULL; if (read) *read = 0; if (total) *total = 0; return ERROR_NOT_SUPPORTED; }
int NetApiBufferFree(HANDLE buffer) { return 0; }

/* wtsapi32 */
BOOL WTSQuerySessionInformation(HANDLE server, int session, int infoClass, HANDLE *buffer, uint32_t *bytes)
{ if (buffer) *buffer = NULL; if (bytes) *bytes = 0; return 0; }
void WTSFreeMemory(HANDLE memory) { }

/* wintrust */
uint32_t WinVerifyTrust(HANDLE window, void *action, void *data) { return 0x800B0001u; /* TRUST_E_PROVIDER_UNKNOWN */ }
BOOL CryptCATAdminAcquireContext2(HANDLE *admin, void *subsystem, const void *hashAlgorithm, void *policy, uint32_t flags)
{ if (admin) *admin = NULL; return 0; }
BOOL CryptCATAdminReleaseContext(HANDLE admin, uint32_t flags) { return 0; }
BOOL CryptCATAdminCalcHashFromFileHandle2(HANDLE admin, HANDLE file, uint32_t *size, void *hash, uint32_t flags) { return 0; }
HANDLE CryptCATAdminEnumCatalogFromHash(HANDLE admin, void *hash, uint32_t size, uint32_t flags, HANDLE previous) { return NULL; }
BOOL CryptCATCatalogInfoFromContext(HANDLE info, void *catalog, uint32_t flags) { return 0; }
BOOL CryptCATAdminReleaseCatalogContext(HANDLE admin, HANDLE info, uint32_t flags) { return 0; }
