namespace Pulse
{
    public class PulseConfiguration
    {
        /// <summary>Set by the host program before the first Video or Backend is used.</summary>
        public static PulseConfiguration Current { get; set; }

        public string VideoEncodingWorkingDirectory { get; set; }
        public string VideoEncodingOutputDirectory { get; set; }
        /// <summary>The SQLite connection string, e.g. "Data Source=pulse.db".</summary>
        public string ConnectionString { get; set; }
    }
}
