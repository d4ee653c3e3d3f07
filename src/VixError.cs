namespace Managed
{
    /// <summary>
    /// The VDDK error code that every vixDiskLib and vixMntapi call returns; VIX_OK is success.
    /// </summary>
    public enum VixError : ulong
    {
        VIX_OK = 0,
        VIX_E_FAIL = 1,
        VIX_E_INVALID_ARG = 3,
        VIX_E_FILE_NOT_FOUND = 4
    }
}
