/* Stand-in header shared by the stand-ins for VMware's vixDiskLib.dll and vixMntapi.dll, which
   cannot be had here: the error codes, the log callback and the disk behind a disk handle. */
#include <stdint.h>

typedef uint64_t VixError;
enum { VIX_OK = 0, VIX_E_FAIL = 1, VIX_E_INVALID_ARG = 3, VIX_E_FILE_NOT_FOUND = 4 };

typedef struct { void *fmt; void *va_list; } VixDiskLibGenericLogFunc;

/* An open disk: a flat image file of 512-byte sectors. */
typedef struct {
   int fd;
   int readOnly;
   char *path;
   uint64_t capacity;
} VixDisk;
