/*
 * Keeps a capped, thread-safe list of debug lines. Debug stamps each line with UTC time and the
 * current Step under a write lock. Lines hands out a copy under a read lock, so readers never walk
 * the list while it changes.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace templates
{
    public class StepDebugger : IStepDebugger
    {
        /// <summary>
        /// Copied into every new line, so set it before calling Debug for the line to carry the
        /// right step.
        /// </summary>
        public int Step { get; set; }

        protected List<RobotDebugLine> lines;
        protected readonly ReaderWriterLockSlim sync;
        /// <summary>
        /// Returns a snapshot copy, so callers may enumerate it while other threads keep calling
        /// Debug.
        /// </summary>
        public IEnumerable<RobotDebugLine> Lines { get
            {
                try
                {
                    sync.EnterReadLock();
                    return new List<RobotDebugLine>(lines);
                }
                catch {
                    return null;
                }
                finally
                {
                    sync.ExitReadLock();
                }
            
            }
        }

        public RobotDebugLine Last { get; protected set; }


        public int DebugLinesMaxCount { get; set; } = 500; // не создаёт много, оставим по дефолту 

        public StepDebugger()
        {
            sync = new ReaderWriterLockSlim();
            lines = new List<RobotDebugLine>();
        }


        public virtual RobotDebugLine Debug(string text, LogLevel level = LogLevel.Information, string scope = null)
        {
            try
            {
                sync.EnterWriteLock();
                Last = new RobotDebugLine()
                {
                    Stamp = Time.UtcNow,
                    Step = this.Step,
                    Text = text,
                    Level = level,
                    Scope = scope
                };
                lines.Add(Last);
                // Trimming runs in batches rather than on every add: with the default 500 the list
                // grows to 551, then the 51 oldest lines are removed and 500 remain.
                if (lines.Count > DebugLinesMaxCount * 1.1)
                {
                    lines.RemoveRange(0, lines.Count - DebugLinesMaxCount);
                }
                return Last;
            }
            catch
            {
                return null;
            }
            finally
            {
                sync.ExitWriteLock();
            }
        }

    }//StepDebugger
}
