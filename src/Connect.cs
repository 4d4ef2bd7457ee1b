using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace templates
{
    /// <summary>
    /// One pooled connection: its client, proxy and cookies, and a one-slot semaphore so that
    /// requests on it go one at a time.
    /// </summary>
    public class Connect
    {
        public IWebProxy Proxy { get; set; }
        public CookieContainer Cookies { get; set; }
        public HttpClient Client { get; set; }
        public SemaphoreSlim Semaphore { get; } = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Start of the last request, kept to space requests by the provider's request period.
        /// </summary>
        public DateTime RequestStarted { get; set; }
        /// <summary>
        /// The request in flight, or the last one.
        /// </summary>
        public Task Task { get; set; }
        /// <summary>
        /// Failures in a row; the first success sets it back to 0.
        /// </summary>
        public int ErrorsCount { get; set; }
    }
}
