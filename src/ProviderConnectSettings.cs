using System;

namespace templates
{
    /// <summary>
    /// Connection settings of a service provider, applied by SettingsUpdate.
    /// </summary>
    public class ProviderConnectSettings
    {
        public string Url { get; set; }
        /// <summary>
        /// In milliseconds; null means 30000.
        /// </summary>
        public int? HttpTimeout { get; set; }
        /// <summary>
        /// Wait for a connection's semaphore; zero waits without limit.
        /// </summary>
        public TimeSpan LockTimeout { get; set; }
        /// <summary>
        /// Least time between the starts of two requests on one connection.
        /// </summary>
        public TimeSpan RequestPeriod { get; set; }
        public int LoadPortion { get; set; }
        public bool UseCookies { get; set; }
    }
}
