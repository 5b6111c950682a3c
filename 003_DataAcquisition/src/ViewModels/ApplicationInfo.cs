/*
 * Models one application card on the selection screen: fixed descriptive properties, a selection
 * flag, and licence flags pushed in through UpdateLicenseStatus. IsAvailable and StatusText are
 * computed from those flags, so they change only when that method runs.
 */
namespace DataAcquisition.ViewModels
{
    /// <summary>An application card of the selection screen and its licence state.</summary>
    public class ApplicationInfo : BaseViewModel
    {
        private bool _isSelected;
        private bool _isLicensed;
        private bool _isTrial;
        private bool _isExpired;
        private int _daysRemaining;

        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string IconPath { get; set; }
        public string Color { get; set; }
        public string RequiredFeature { get; set; }
        public bool IsDeveloped { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public bool IsLicensed => _isLicensed;

        /// <summary>A developed application opens when licensed, during the trial, or once expired in limited mode.</summary>
        public bool IsAvailable => IsDeveloped && (_isLicensed || _isTrial || _isExpired);

        /// <summary>
        /// Checks run in order. An undeveloped app always reads "Coming soon", and expiry outranks
        /// everything else. With isLicensed and isTrial both true and daysRemaining 4, the text is
        /// "Trial (4 days left)".
        /// </summary>
        public string StatusText
            => !IsDeveloped ? "Coming soon"
             : _isExpired ? "Expired - limited mode"
             : _isLicensed && !_isTrial ? "Licensed"
             : _isTrial ? $"Trial ({_daysRemaining} days left)"
             : "Not licensed";

        /// <summary>
        /// The fields are written directly rather than through SetProperty, so the three dependent
        /// properties are announced by hand. Notifications are raised even when nothing changed.
        /// </summary>
        public void UpdateLicenseStatus(bool isLicensed, bool isTrial, bool isExpired, int daysRemaining)
        {
            (_isLicensed, _isTrial, _isExpired, _daysRemaining) = (isLicensed, isTrial, isExpired, daysRemaining);
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(IsAvailable));
            OnPropertyChanged(nameof(StatusText));
        }
    }
}
