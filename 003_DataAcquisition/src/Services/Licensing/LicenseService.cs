/*
 * Decides which licence is in force and what it enables, and keeps the result in CurrentLicense,
 * which every Is, Can and Get member reads. LoadAndValidateLicense tries the stored licence file
 * first and falls back to the trial. ImportLicenseFile and RemoveLicense also end by replacing
 * CurrentLicense, so callers see the new state at once. Before any of the three has run,
 * CurrentLicense is null: the service then reports expired and enables nothing. A licence file is
 * accepted only when its signature verifies and its machine id matches; its status is then worked
 * out from its expiry date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.Licensing
{
    /// <summary>
    /// The licence and the trial. Without a valid licence the program runs the trial: 15 days from
    /// the first start, whose date is kept in the application's data folder (trial.dat), then
    /// expired. A licence file (license.lic: a JSON "License" object and its "Signature") is valid
    /// only when the signature verifies against the vendor's public key, is for this machine and
    /// has not expired.
    /// </summary>
    public class LicenseService : ILicenseService
    {
        /// <summary>
        /// The vendor's licence-signing public key (PEM). It is issued by the vendor and is not
        /// part of this source, so no licence file verifies in this build.
        /// </summary>
        private const string VendorPublicKeyPem = "";

        private readonly string _licensePath;
        private readonly string _trialPath;

        public LicenseService(string dataFolder = null)
        {
            // A null argument selects the per-user application data folder; passing a folder lets
            // the licence and trial files live elsewhere.
            dataFolder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DataAcquisition");
            // The folder must exist before trial.dat is written or a licence is copied in. The
            // call does nothing when the folder is already there.
            Directory.CreateDirectory(dataFolder);
            _licensePath = Path.Combine(dataFolder, "license.lic");
            _trialPath = Path.Combine(dataFolder, "trial.dat");
        }

        public LicenseInfo CurrentLicense { get; private set; }

        public bool IsLicensed => CurrentLicense?.Status == LicenseStatus.Active;
        public bool IsTrial => CurrentLicense?.Status == LicenseStatus.Trial;
        /// <summary>
        /// A null CurrentLicense counts as expired, so before the first load acquisitions are
        /// blocked and both enabled lists are empty.
        /// </summary>
        public bool IsExpired => CurrentLicense == null || CurrentLicense.Status == LicenseStatus.Expired;
        /// <summary>
        /// An active licence or a running trial both qualify; an expired one of either kind does
        /// not.
        /// </summary>
        public bool CanUseFullFeatures => IsLicensed || IsTrial;
        public bool CanStartAcquisition => !IsExpired;

        /// <summary>
        /// Empty unless expired. The trial-expired id picks the trial wording, for example "The
        /// 15-day trial period has expired…". A null CurrentLicense or an expired licence file gets
        /// the renewal wording.
        /// </summary>
        public string AcquisitionBlockedReason => !IsExpired ? ""
            : CurrentLicense?.LicenseId == LicenseConstants.TRIAL_EXPIRED_LICENSE_ID
                ? $"The {LicenseConstants.TRIAL_DAYS}-day trial period has expired. Import a license to start acquisitions."
                : "The license has expired. Renew it to start acquisitions.";

        public LicenseValidationResult LoadAndValidateLicense()
        {
            if (File.Exists(_licensePath))
            {
                var stored = ReadLicenseFile(_licensePath, out string error);
                // An expired licence file is still returned and kept as CurrentLicense, so it
                // takes precedence over the trial; only the result's IsValid is false.
                if (stored != null)
                {
                    CurrentLicense = stored;
                    return Result(stored.Status == LicenseStatus.Active, $"License {stored.LicenseId} loaded for {stored.LicensedTo}.");
                }
                // A refused file stays on disk and is read again at every load; the trial is used
                // meanwhile.
                DebugHelper.Log(DebugLevel.Warning, "LicenseService", $"⚠️ Licence ignorée: {error}");
            }

            CurrentLicense = LoadTrial();
            // An expired trial yields an invalid result whose message is the blocked reason.
            return IsTrial
                ? Result(true, $"Trial: {CurrentLicense.DaysRemaining} day(s) remaining.")
                : Result(false, AcquisitionBlockedReason);
        }

        /// <summary>Validates the file and, when it is valid, copies it into place; a refused file changes nothing.</summary>
        public LicenseValidationResult ImportLicenseFile(string sourceFilePath)
        {
            // These checks return before CurrentLicense is touched, so the result's Status is
            // still that of the licence already loaded.
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
                return Result(false, $"License file not found: {sourceFilePath}");
            if (!string.Equals(Path.GetExtension(sourceFilePath), ".lic", StringComparison.OrdinalIgnoreCase))
                return Result(false, "A license file has the .lic extension.");

            var license = ReadLicenseFile(sourceFilePath, out string error);
            if (license == null)
                return Result(false, error);

            // The copy happens only after the source has been read and verified, and it replaces
            // any earlier licence file. An expired but genuine licence is installed too.
            File.Copy(sourceFilePath, _licensePath, overwrite: true);
            CurrentLicense = license;
            // IsValid is false for an installed licence that has already expired.
            return Result(license.Status == LicenseStatus.Active, $"License {license.LicenseId} activated for {license.LicensedTo}.");
        }

        public LicenseValidationResult RemoveLicense()
        {
            if (File.Exists(_licensePath))
                File.Delete(_licensePath);
            // The trial resumes from the first start recorded in trial.dat, so it may come back
            // already expired.
            return LoadAndValidateLicense();
        }

        /// <summary>
        /// The match ignores case, so "dataacquisition" matches "DataAcquisition".
        /// </summary>
        public bool IsFeatureEnabled(string featureName)
            => GetEnabledFeatures().Contains(featureName, StringComparer.OrdinalIgnoreCase);

        public bool IsApplicationEnabled(string appId)
            => GetEnabledApplications().Contains(appId, StringComparer.OrdinalIgnoreCase);

        /// <summary>The trial enables every feature; a licence, those it lists; an expired one, none.</summary>
        public List<string> GetEnabledFeatures()
            => IsTrial ? LicenseConstants.ALL_FEATURES.Select(f => f.Id).ToList()
             : IsLicensed ? CurrentLicense.Features.ToList()
             : new List<string>();

        /// <summary>
        /// Follows the same rule as GetEnabledFeatures. The trial enables every catalogued
        /// application, including those with IsDeveloped false. Each call builds a new list, so
        /// callers cannot alter the licence's own lists.
        /// </summary>
        public List<string> GetEnabledApplications()
            => IsTrial ? LicenseConstants.ALL_APPLICATIONS.Select(a => a.Id).ToList()
             : IsLicensed ? CurrentLicense.Applications.ToList()
             : new List<string>();

        /// <summary>
        /// The checks run in this order: enabled, then expired, then not in the licence. Under an
        /// active licence without "Export", the answer is "\"Export\" is not included in your
        /// license.".
        /// </summary>
        public string GetFeatureBlockedReason(string featureName)
        {
            if (IsFeatureEnabled(featureName)) return "";
            if (IsExpired) return AcquisitionBlockedReason;
            return $"\"{GetFeatureDisplayName(featureName)}\" is not included in your license.";
        }

        /// <summary>
        /// Unlike IsFeatureEnabled, this lookup is case-sensitive; an id with a different case
        /// falls back to itself.
        /// </summary>
        public string GetFeatureDisplayName(string featureId)
            => LicenseConstants.ALL_FEATURES.FirstOrDefault(f => f.Id == featureId)?.DisplayName ?? featureId;

        /// <summary>The hardware id from MachineIdGenerator, else the host name.</summary>
        public string GetCurrentMachineId()
        {
            try
            {
                string id = MachineIdGenerator.Generate();
                if (!string.IsNullOrEmpty(id)) return id;
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "LicenseService", $"MachineIdGenerator: {ex.Message}");
            }
            // The host name is used when the generator throws or returns an empty id. A licence
            // issued against one of these values does not match the other.
            return Environment.MachineName;
        }

        /// <summary>
        /// Status comes from CurrentLicense, not from the file being judged. A refused import
        /// therefore reports the unchanged licence's status, and Invalid only when nothing is
        /// loaded.
        /// </summary>
        private LicenseValidationResult Result(bool isValid, string message)
            => new LicenseValidationResult { IsValid = isValid, Message = message, Status = CurrentLicense?.Status ?? LicenseStatus.Invalid };

        /// <summary>
        /// The trial counted from the first start, recorded on the first call. A clock set before
        /// the first start counts as expired.
        /// </summary>
        private LicenseInfo LoadTrial()
        {
            DateTime now = DateTime.Now;
            // A missing or unreadable trial.dat starts a new trial at this moment and rewrites the
            // file.
            if (!File.Exists(_trialPath) ||
                !DateTime.TryParse(File.ReadAllText(_trialPath).Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime firstStart))
            {
                firstStart = now;
                // The round-trip "o" format keeps the DateTimeKind, matching the RoundtripKind
                // parse above.
                File.WriteAllText(_trialPath, firstStart.ToString("o", CultureInfo.InvariantCulture));
            }

            // A first start on day 1 at 10:00 expires on day 16 at 10:00. The trial runs up to,
            // but not including, that instant.
            DateTime expiration = firstStart.AddDays(LicenseConstants.TRIAL_DAYS);
            // A clock now earlier than the recorded first start also expires the trial; without
            // this, setting the clock back would extend it.
            bool expired = now >= expiration || now < firstStart;
            return new LicenseInfo
            {
                Status = expired ? LicenseStatus.Expired : LicenseStatus.Trial,
                LicenseId = expired ? LicenseConstants.TRIAL_EXPIRED_LICENSE_ID : LicenseConstants.TRIAL_LICENSE_ID,
                EditionName = "Trial Edition",
                LicensedTo = "Not registered",
                ExpirationDate = expiration,
            };
        }

        /// <summary>The licence in the file, or null with the reason it is refused.</summary>
        private LicenseInfo ReadLicenseFile(string path, out string error)
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(path));
                var licenseElement = document.RootElement.GetProperty("License");
                // A missing Signature property throws KeyNotFoundException and bad Base64 throws
                // FormatException; both are turned into a refusal below.
                byte[] signature = Convert.FromBase64String(document.RootElement.GetProperty("Signature").GetString() ?? "");
                // The signature covers the raw text of the License element exactly as it appears
                // in the file. Any reformatting of that element, even whitespace, makes
                // verification fail.
                if (!VerifySignature(Encoding.UTF8.GetBytes(licenseElement.GetRawText()), signature))
                {
                    error = "The license signature could not be verified.";
                    return null;
                }

                // Default deserializer options apply, so property names must match LicenseInfo's
                // exactly; absent ones keep their defaults. Any Status in the file is overwritten
                // below.
                var license = licenseElement.Deserialize<LicenseInfo>();
                // The comparison ignores case and uses the same id that GetCurrentMachineId
                // reports.
                if (!string.Equals(license.MachineId, GetCurrentMachineId(), StringComparison.OrdinalIgnoreCase))
                {
                    error = $"This license is for another machine ({license.MachineId}).";
                    return null;
                }
                // The licence is expired from the exact ExpirationDate instant onward, compared
                // with the local clock.
                bool expired = DateTime.Now >= license.ExpirationDate;
                license.Status = expired ? LicenseStatus.Expired : LicenseStatus.Active;
                error = null;
                return license;
            }
            catch (Exception ex) when (ex is JsonException or FormatException or KeyNotFoundException or InvalidOperationException or IOException)
            {
                // Only the exception types named in the filter become a refusal; any other
                // exception propagates to the caller.
                error = $"The license file is not valid: {ex.Message}";
                return null;
            }
        }

        private static bool VerifySignature(byte[] payload, byte[] signature)
        {
            if (string.IsNullOrEmpty(VendorPublicKeyPem)) return false;
            using var rsa = RSA.Create();
            rsa.ImportFromPem(VendorPublicKeyPem);
            // The signing side must use SHA-256 with PKCS#1 v1.5 padding over the same bytes, or
            // no signature matches.
            return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
