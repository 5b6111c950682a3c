using DataAcquisition.Services.Dialogs;

namespace DataAcquisition.Services.Licensing
{
    /// <summary>Lets a feature run only when the licence enables it, and tells the user why not.</summary>
    public class LicenseGuard
    {
        private readonly ILicenseService _licenseService;
        private readonly IDialogService _dialogService;

        public LicenseGuard(ILicenseService licenseService, IDialogService dialogService)
        {
            _licenseService = licenseService;
            _dialogService = dialogService;
        }

        /// <summary>True when the feature is enabled; otherwise shows the blocked reason and answers false.</summary>
        public bool CheckAndNotify(string featureId, string displayName)
        {
            if (_licenseService.IsFeatureEnabled(featureId)) return true;
            _dialogService.ShowWarning(_licenseService.GetFeatureBlockedReason(featureId), $"{displayName} - License");
            return false;
        }
    }
}
