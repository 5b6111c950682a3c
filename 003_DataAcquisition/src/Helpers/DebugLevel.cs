/*
 * Orders log severities 0 to 5, with None at 99 above all.
 */
namespace DataAcquisition.Helpers
{
    public enum DebugLevel
    {
        Trace = 0,
        Debug = 1,
        Info = 2,
        Warning = 3,
        Error = 4,
        Critical = 5,
        None = 99
    }
}
