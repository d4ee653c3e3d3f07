/* Stand-in for VMware's vixDiskLib.dll, which cannot be had here. There is no ESXi host: a
   connection is only a handle, every path is local, and a disk is a flat image file of raw
   512-byte sectors at the path given to Open. */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "vddk.h"

#define VIXDISKLIB_FLAG_OPEN_READ_ONLY 4
#define VIXDISKLIB_SECTOR_SIZE 512
#define VIXDISKLIB_ADAPTER_UNKNOWN 256

typedef struct { uint32_t cylinders, heads, sectors; } VixDiskLibGeometry;

typedef struct {
   VixDiskLibGeometry biosGeo;
   VixDiskLibGeometry physGeo;
   uint64_t capacity;
   int adapterType;
   int numLinks;
   char *parentFileNameHint;
} VixDiskLibInfo;

VixError VixDiskLib_Init(uint32_t majorVersion, uint32_t minorVersion, VixDiskLibGenericLogFunc log,
                         VixDiskLibGenericLogFunc warn, VixDiskLibGenericLogFunc panic, const char *libDir)
{
   return VIX_OK;
}

VixError VixDiskLib_InitEx(uint32_t majorVersion, uint32_t minorVersion, void *log, void *warn, void *panic,
                           const char *libDir, const char *configFile)
{
   return VIX_OK;
}

void VixDiskLib_Exit(void)
{
}

VixError VixDiskLib_ConnectEx(const void *connectParams, int ro, const char *snapshotRef,
                              const char *transportModes, void **connection)
{
   *connection = malloc(1);
   return *connection ? VIX_OK : VIX_E_FAIL;
}

VixError VixDiskLib_Connect(const void *connectParams, void **connection)
{
   return VixDiskLib_ConnectEx(connectParams, 0, NULL, NULL, connection);
}

VixError VixDiskLib_Disconnect(void *connection)
{
   free(connection);
   return VIX_OK;
}

VixError VixDiskLib_Cleanup(const void *connectParams, uint32_t numCleanedUp, uint32_t numRemaining)
{
   return VIX_OK;
}

VixError VixDiskLib_Open(void *connection, const char *path, uint32_t flags, VixDisk **diskHandle)
{
   int readOnly = (flags & VIXDISKLIB_FLAG_OPEN_READ_ONLY) != 0;
   int fd = open(path, readOnly ? O_RDONLY : O_RDWR);
   if (fd < 0) {
      return errno == ENOENT ? VIX_E_FILE_NOT_FOUND : VIX_E_FAIL;
   }
   VixDisk *disk = malloc(sizeof *disk);
   disk->fd = fd;
   disk->readOnly = readOnly;
   disk->path = strdup(path);
   disk->capacity = lseek(fd, 0, SEEK_END) / VIXDISKLIB_SECTOR_SIZE;
   *diskHandle = disk;
   return VIX_OK;
}

VixError VixDiskLib_Close(VixDisk *disk)
{
   close(disk->fd);
   free(disk->path);
   free(disk);
   return VIX_OK;
}

static VixError Transfer(VixDisk *disk, uint64_t startSector, uint64_t numSectors, uint8_t *buffer, int write)
{
   if (startSector > disk->capacity || numSectors > disk->capacity - startSector) {
      return VIX_E_INVALID_ARG;
   }
   if (write && disk->readOnly) {
      return VIX_E_FAIL;
   }
   size_t size = numSectors * VIXDISKLIB_SECTOR_SIZE;
   off_t offset = startSector * VIXDISKLIB_SECTOR_SIZE;
   ssize_t moved = write ? pwrite(disk->fd, buffer, size, offset) : pread(disk->fd, buffer, size, offset);
   return moved == (ssize_t)size ? VIX_OK : VIX_E_FAIL;
}

VixError VixDiskLib_Read(VixDisk *disk, uint64_t startSector, uint64_t numSectors, uint8_t *readBuffer)
{
   return Transfer(disk, startSector, numSectors, readBuffer, 0);
}

VixError VixDiskLib_Write(VixDisk *disk, uint64_t startSector, uint64_t numSectors, uint8_t *writeBuffer)
{
   return Transfer(disk, startSector, numSectors, writeBuffer, 1);
}

VixError VixDiskLib_GetInfo(VixDisk *disk, VixDiskLibInfo **info)
{
   *info = calloc(1, sizeof **info);
   (*info)->capacity = disk->capacity;
   (*info)->adapterType = VIXDISKLIB_ADAPTER_UNKNOWN;
   (*info)->numLinks = 1;
   return VIX_OK;
}

void VixDiskLib_FreeInfo(VixDiskLibInfo *info)
{
   free(info);
}

const char *VixDiskLib_ListTransportModes(void)
{
   return "file";
}

const char *VixDiskLib_GetTransportMode(VixDisk *disk)
{
   return "file";
}

char *VixDiskLib_GetErrorText(VixError err, const char *locale)
{
   static const char *names[] = { "VIX_OK", "VIX_E_FAIL", NULL, "VIX_E_INVALID_ARG", "VIX_E_FILE_NOT_FOUND" };
   const char *name = err < 5 && names[err] ? names[err] : "VIX_E_UNKNOWN";
   char *text = malloc(strlen(name) + 24);
   sprintf(text, "%s (%llu)", name, (unsigned long long)err);
   return text;
}

void VixDiskLib_FreeErrorText(char *errMsg)
{
   free(errMsg);
}
