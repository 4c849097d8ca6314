namespace LanriVio.Core
{
    public static class AppConstants
    {
        public const string Empty = "";
        public const string Zero = "0";
        /// <summary>DateTime format for file names.</summary>
        public const string TimestampCompact = "yyyyMMdd-HHmmss";
        public const string BackupFileWideBase = "backup";
        public const string BackupArchiveSuffix = ".xml";

        // server latency reference targets: Alibaba public DNS and Google public DNS
        public const string HostAliDns = "223.5.5.5";
        public const string HostGoogleDns = "8.8.8.8";
        /// <summary>Hosts pinged for a latency figure (SnapshotService takes the first).</summary>
        public static readonly string[] PingTargets = { "1.1.1.1", HostGoogleDns, HostAliDns };
        /// <summary>The address of the EA connection-group list is not known here; without it the
        /// ping page keeps its reference targets and proxy nodes, as its code does on any failure.</summary>
        public const string EaPingJsonUrl = "";
        public const string KeyConnectionGroup = "connectionGroup";
        public const string KeyEndpoints = "endpoints";
        public const string KeyConnectionAddress = "connectionAddress";
        public const string KeyNiceName = "niceName";
    }
}
