namespace RaptorService
{
    /// <summary>
    /// Driver opcodes of the firmware update.
    /// </summary>
    public enum ZebraCommandCode
    {
        AbortUpdateFirmware = 2001,
        DoFirmwareUpdate = 5014,
        ScannerUpdateFirmware = 5016
    }

    public static class Errors
    {
        public enum ErrorCodes
        {
            DEVICE_NOT_FOUND = 108
        }
    }

    /// <summary>
    /// How a barcode event's value was decoded: plain data, or an X-Mode decode report.
    /// </summary>
    public static class DataFormatEnum
    {
        public const int Default = 0;
        public const int Raw_X_Mode = 1;
    }
}
