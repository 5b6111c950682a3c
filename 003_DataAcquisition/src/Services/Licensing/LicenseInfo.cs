using System;
using System.Collections.Generic;

namespace DataAcquisition.Services.Licensing
{
    /// <summary>The licence in force: a commercial licence, or the trial ("TRIAL", "TRIAL_EXPIRED").</summary>
    public class LicenseInfo
    {
        public LicenseStatus Status { get; set; }
        public string EditionName { get; set; }
        public string LicensedTo { get; set; }
        public string LicenseId { get; set; }
        public string MachineId { get; set; }
        public DateTime ExpirationDate { get; set; }
        public int DaysRemaining { get; set; }
        public List<string> Features { get; set; } = new List<string>();
        public List<string> Applications { get; set; } = new List<string>();
    }

    /// <summary>Outcome of loading, importing or removing a licence.</summary>
    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public string Message { get; set; }
        public LicenseStatus Status { get; set; }
    }
}
