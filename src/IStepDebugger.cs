/*
 * Contract for a capped step log: Debug adds a line, Lines reads them back, DebugLinesMaxCount
 * sets the cap.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace templates
{
    public interface IStepDebugger
    {
        public RobotDebugLine Debug(string line, LogLevel level = LogLevel.Information, string scope = null);
        public IEnumerable<RobotDebugLine> Lines { get; }
        public int DebugLinesMaxCount { get; set; }
    }
}
