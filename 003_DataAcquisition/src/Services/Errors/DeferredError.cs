using System;

namespace DataAcquisition.Services.Errors
{
    /// <summary>
    /// Représente une erreur différée à afficher après le démarrage
    /// </summary>
    public class DeferredError
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public ErrorSeverity Severity { get; set; }
        /// <summary>
        /// Local time from DateTime.Now when the error is added.
        /// </summary>
        public DateTime Timestamp { get; set; }
    }
}
