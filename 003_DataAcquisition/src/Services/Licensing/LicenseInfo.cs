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
        /// <summary>Whole days left when read, counted as the licence page counts them; none once expired.</summary>
        public int DaysRemaining => Status == LicenseStatus.Expired ? 0 : Math.Max(0, (ExpirationDate - DateTime.Now).Days);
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
