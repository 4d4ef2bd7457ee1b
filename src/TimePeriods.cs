namespace templates
{
    /// <summary>
    /// Units that Time.Shift moves a date by.
    /// </summary>
    public enum TimePeriods
    {
        Tick,
        Millisecond,
        Second,
        Minute,
        Hour,
        Day,
        Week,
        Month,
        Quarter,
        HalfYear,
        Year,
    }
}
