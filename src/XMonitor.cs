/*
 * Takes two monitors together within a time limit, alternating which one is waited on first and
 * releasing the first when the second is busy.
 */
using System;
using System.Threading;

namespace templates
{
    public static class XMonitor
    {

        /// <summary>
        /// On true the caller holds both monitors and must call Monitor.Exit on each; a null
        /// argument gives false.
        /// </summary>
        public static bool TryDuoEnter(object o1, object o2, int timeOutMs = 1000)
        {
            var dtEnd = DateTime.Now.AddMilliseconds(timeOutMs);
            if (o1 == null || o2 == null) //проверяем на null
            {
                return false;
            }

            while (DateTime.Now < dtEnd)
            {
                // Each blocking wait lasts a quarter of the timeout and at least 1 ms, so 250 ms
                // for the default 1000; the second lock is only tried without waiting.
                if (Monitor.TryEnter(o1, Math.Max(timeOutMs / 4, 1)))
                {
                    if (Monitor.TryEnter(o2))
                    {
                        return true;
                    }
                    else
                    {
                        Monitor.Exit(o1);
                    }
                }
                if (DateTime.Now >= dtEnd)
                {
                    return false;
                }
                if (Monitor.TryEnter(o2, Math.Max(timeOutMs / 4, 1)))
                {
                    if (Monitor.TryEnter(o1))
                    {
                        return true;
                    }
                    else
                    {
                        Monitor.Exit(o2);
                    }
                }
            }

            return false;
        }
    }
}
