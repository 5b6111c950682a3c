namespace DataAcquisition.Services.Errors;

/// <summary>
/// Defines the severity levels for error handling and display
/// </summary>
public enum ErrorSeverity
{
    /// <summary>
    /// Information message that requires no action
    /// </summary>
    Info,

    /// <summary>
    /// Warning message that informs about potential issues
    /// </summary>
    Warning,

    /// <summary>
    /// Error message that indicates a failure
    /// </summary>
    Error,

    /// <summary>
    /// Critical error that requires immediate attention
    /// </summary>
    Critical
}
