/* Stand-in for VMware's vixMntapi.dll, which cannot be had here; a mount service is not rebuilt.
   A disk set keeps the disk handles that vixDiskLib's Open returned, with one volume per disk (no
   partition table and no guest OS is read); mounting only sets the volume's mounted state. */
#include <stdlib.h>
#include <string.h>
#include "vddk.h"

#define VIXMNTAPI_BASIC_PARTITION 1
#define VIXMNTAPI_NO_OS 0

typedef struct {
   int64_t openFlags;
   char *mountPath;
} VixDiskSetInfo;

typedef struct {
   int type;
   int isMounted;
   char *symbolicLink;
   int numGuestMountPoints;
   char *inGuestMountPoints;
} VixVolumeInfo;

typedef struct {
   int family;
   uint32_t majorVersion;
   uint32_t minorVersion;
   int osIs64Bit;
   char *vendor;
   char *edition;
   char *osFolder;
} VixOsInfo;

typedef struct {
   VixDisk *disk;
   int mounted;
} Volume;

typedef struct {
   uint32_t openMode;
   int numVolumes;
   Volume volumes[];
} DiskSet;

VixError VixMntapi_Init(uint32_t majorVersion, uint32_t minorVersion, VixDiskLibGenericLogFunc log,
                        VixDiskLibGenericLogFunc warn, VixDiskLibGenericLogFunc panic,
                        const char *libDir, const char *tmpDir)
{
   return VIX_OK;
}

void VixMntapi_Exit(void)
{
}

VixError VixMntapi_OpenDiskSet(VixDisk **diskHandles, int numberOfDisks, uint32_t openMode, DiskSet **diskSet)
{
   if (numberOfDisks < 1) {
      return VIX_E_INVALID_ARG;
   }
   DiskSet *set = calloc(1, sizeof *set + numberOfDisks * sizeof(Volume));
   set->openMode = openMode;
   set->numVolumes = numberOfDisks;
   for (int i = 0; i < numberOfDisks; i++) {
      set->volumes[i].disk = diskHandles[i];
   }
   *diskSet = set;
   return VIX_OK;
}

VixError VixMntapi_CloseDiskSet(DiskSet *diskSet)
{
   free(diskSet);
   return VIX_OK;
}

VixError VixMntapi_GetDiskSetInfo(DiskSet *diskSet, VixDiskSetInfo **info)
{
   *info = malloc(sizeof **info);
   (*info)->openFlags = diskSet->openMode;
   (*info)->mountPath = strdup(diskSet->volumes[0].disk->path);
   return VIX_OK;
}

void VixMntapi_FreeDiskSetInfo(VixDiskSetInfo *info)
{
   free(info->mountPath);
   free(info);
}

VixError VixMntapi_GetOsInfo(DiskSet *diskSet, VixOsInfo **info)
{
   *info = calloc(1, sizeof **info);
   (*info)->family = VIXMNTAPI_NO_OS;
   return VIX_OK;
}

void VixMntapi_FreeOsInfo(VixOsInfo *info)
{
   free(info);
}

VixError VixMntapi_GetVolumeHandles(DiskSet *diskSet, int64_t *numberOfVolumes, Volume ***volumeHandles)
{
   *numberOfVolumes = diskSet->numVolumes;
   *volumeHandles = malloc(diskSet->numVolumes * sizeof(Volume *));
   for (int i = 0; i < diskSet->numVolumes; i++) {
      (*volumeHandles)[i] = &diskSet->volumes[i];
   }
   return VIX_OK;
}

void VixMntapi_FreeVolumeHandles(Volume **volumeHandles)
{
   free(volumeHandles);
}

VixError VixMntapi_MountVolume(Volume *volume, int ro)
{
   volume->mounted = 1;
   return VIX_OK;
}

VixError VixMntapi_DismountVolume(Volume *volume, int force)
{
   volume->mounted = 0;
   return VIX_OK;
}

VixError VixMntapi_GetVolumeInfo(Volume *volume, VixVolumeInfo **info)
{
   *info = calloc(1, sizeof **info);
   (*info)->type = VIXMNTAPI_BASIC_PARTITION;
   (*info)->isMounted = volume->mounted;
   (*info)->symbolicLink = volume->mounted ? strdup(volume->disk->path) : NULL;
   return VIX_OK;
}

void VixMntapi_FreeVolumeInfo(VixVolumeInfo *info)
{
   free(info->symbolicLink);
   free(info);
}
