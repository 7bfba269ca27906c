namespace Syvonor.Device
{
    /// <summary>
    /// The Win32 error codes the USB device code tells apart.
    /// </summary>
    public enum Win32Error
    {
        ERROR_SUCCESS = 0x0000,
        ERROR_BAD_COMMAND = 0x0016,
        ERROR_GEN_FAILURE = 0x001F,
        ERROR_SEM_TIMEOUT = 0x0079,
        ERROR_NO_MORE_ITEMS = 0x0103,
        ERROR_OPERATION_ABORTED = 0x03E3,
        ERROR_IO_PENDING = 0x03E5,
    }
}
