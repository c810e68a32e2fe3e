namespace Jalvovik.WMS.ViewModel
{
    public enum DbConnectionState
    {
        Connected, Disconnected
    }

    /// <summary>
    /// Static state of the database connection, shown by the home screen's indicator.
    /// </summary>
    public static class WMSConnectionInfos
    {
        public static DbConnectionState DbConnectionState { get; set; }
    }
}
