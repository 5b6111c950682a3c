/*
 * Plain data classes passed between the NI service and its callers: channel-validation outcomes,
 * device descriptions, per-channel details, generic operation results and task-creation requests.
 * The validation and operation result classes offer static factory methods that set the flags and
 * the summary or message together, so callers do not assemble them field by field. Each list
 * property starts as an empty list and each string property starts with a non-null default. They
 * stay non-null unless a caller assigns null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataAcquisition.Services.NI
{
    // ============================================================
    // DTOs (Data Transfer Objects) for service communication.
    // ============================================================

    /// <summary>
    /// Result of validating a NI DAQmx task's channels.
    /// </summary>
    public class NIChannelValidationResult
    {
        /// <summary>
        /// IsValid is true only from Valid, and TaskExists is false only from TaskNotFound. This
        /// lets a caller tell a missing task apart from a channel mismatch.
        /// </summary>
        public bool IsValid { get; set; }
        public bool TaskExists { get; set; }
        public List<string> ActualChannels { get; set; } = new List<string>();
        public List<string> MissingChannels { get; set; } = new List<string>();
        public List<string> NewChannels { get; set; } = new List<string>();
        /// <summary>
        /// Summary stays empty for Valid results; TaskNotFound and ChannelsMismatch fill it in.
        /// </summary>
        public string Summary { get; set; } = "";

        public static NIChannelValidationResult TaskNotFound(string taskName) =>
            new NIChannelValidationResult
            {
                IsValid = false,
                TaskExists = false,
                Summary = $"Task '{taskName}' does not exist on this system."
            };

        /// <summary>
        /// A null channel list is replaced by an empty list, so ActualChannels from this factory is
        /// never null. Summary is left at its empty default.
        /// </summary>
        public static NIChannelValidationResult Valid(List<string> channels) =>
            new NIChannelValidationResult
            {
                IsValid = true,
                TaskExists = true,
                ActualChannels = channels ?? new List<string>()
            };

        /// <summary>
        /// The missing and added lists must be non-null because their Count is read. Each non-empty
        /// list adds one sentence, and the sentences are joined with ". ". For example, missing
        /// ["a","b"] and added ["c"] give "2 channel(s) removed: a, b. 1 channel(s) added: c". With
        /// both lists empty the summary is empty, yet IsValid is still false. All three lists are
        /// stored as given.
        /// </summary>
        public static NIChannelValidationResult ChannelsMismatch(
            List<string> actual, List<string> missing, List<string> added)
        {
            var parts = new List<string>();
            if (missing.Count > 0)
                parts.Add($"{missing.Count} channel(s) removed: {string.Join(", ", missing)}");
            if (added.Count > 0)
                parts.Add($"{added.Count} channel(s) added: {string.Join(", ", added)}");

            return new NIChannelValidationResult
            {
                IsValid = false,
                TaskExists = true,
                ActualChannels = actual,
                MissingChannels = missing,
                NewChannels = added,
                Summary = string.Join(". ", parts)
            };
        }
    }

    /// <summary>
    /// Information about a NI physical device.
    /// </summary>
    public class NIDeviceInfo
    {
        public string DeviceName { get; set; } = "";
        public string ProductType { get; set; } = "";
        public string SerialNumber { get; set; } = "N/A";
        public string ChassisName { get; set; } = "";
        public int SlotNumber { get; set; } = -1;
        /// <summary>
        /// A device counts as accessible unless a caller sets this to false.
        /// </summary>
        public bool IsAccessible { get; set; } = true;
        public string ErrorMessage { get; set; } = "";
        public bool IsSimulated { get; set; }

        // Channel lists (physical names)
        public List<string> AIChannels { get; set; } = new List<string>();
        public List<string> AOChannels { get; set; } = new List<string>();
        public List<string> DIChannels { get; set; } = new List<string>();
        public List<string> DOChannels { get; set; } = new List<string>();
        public List<string> CIChannels { get; set; } = new List<string>();
        public List<string> COChannels { get; set; } = new List<string>();
    }

    /// <summary>
    /// Information about a single channel in a NI task.
    /// </summary>
    public class NIChannelInfo
    {
        public string PhysicalName { get; set; } = "";
        public string VirtualName { get; set; } = "";
        /// <summary>
        /// ChannelType is a free string; the codes in the trailing comment are not enforced
        /// anywhere here.
        /// </summary>
        public string ChannelType { get; set; } = "AI"; // AI, AO, DI, DO, CI, CO
        public string Unit { get; set; } = "";
        public string ScaleName { get; set; } = "";
        public string MeasurementType { get; set; } = "";
    }

    /// <summary>
    /// Result of a service operation (success/failure with details).
    /// </summary>
    public class NIOperationResult
    {
        public bool Success { get; set; }
        public string Message { get; set; } = "";
        public int ErrorCode { get; set; }
        public Exception Exception { get; set; }

        /// <summary>
        /// Ok leaves ErrorCode at 0 and Exception null.
        /// </summary>
        public static NIOperationResult Ok(string message = "") =>
            new NIOperationResult { Success = true, Message = message };

        /// <summary>
        /// ErrorCode defaults to 0, the same value Ok leaves, so only Success separates a failure
        /// from a success.
        /// </summary>
        public static NIOperationResult Fail(string message, int errorCode = 0, Exception ex = null) =>
            new NIOperationResult { Success = false, Message = message, ErrorCode = errorCode, Exception = ex };
    }

    /// <summary>
    /// Request to create/validate a NI task from wiring configuration.
    /// </summary>
    public class NITaskCreationRequest
    {
        public string TaskName { get; set; } = "";
        public string TaskType { get; set; } = "Analog Input - Voltage";
        public List<NITaskChannelRequest> Channels { get; set; } = new List<NITaskChannelRequest>();
        /// <summary>
        /// Defaults to false when the caller does not set it.
        /// </summary>
        public bool OverwriteIfExists { get; set; }
    }

    /// <summary>
    /// A single channel to add to a NI task.
    /// </summary>
    public class NITaskChannelRequest
    {
        public string PhysicalChannel { get; set; } = "";
        public string CustomName { get; set; } = ""; // Optional custom name (e.g., label from wiring plan)
    }
}
