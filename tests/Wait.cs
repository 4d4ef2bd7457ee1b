namespace templates.Tests
{
    /// <summary>
    /// Polls a condition against a generous deadline, since the test machines are shared and at
    /// times slow.
    /// </summary>
    static class Wait
    {
        public static void Until(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "condition not met before the deadline");
                Thread.Sleep(10);
            }
        }
    }
}
