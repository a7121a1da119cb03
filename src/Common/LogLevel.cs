namespace Selnenia.Device.Common
{
    /// <summary>
    /// Ordered from the most to the least talkative: Verbose &lt; Debug &lt; Info.
    /// </summary>
    public enum LogLevel
    {
        Verbose = 0,
        Debug = 1,
        Info = 2,
    }
}
