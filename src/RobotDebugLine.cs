using System;
using Microsoft.Extensions.Logging;

namespace templates
{
    /// <summary>
    /// One line of a debug log, stamped with the time and the Step it was written on.
    /// </summary>
    public class RobotDebugLine
    {
        public DateTime Stamp { get; set; }
        public int Step { get; set; }
        public string Text { get; set; }
        public LogLevel Level { get; set; }
        public string Scope { get; set; }
    }
}
