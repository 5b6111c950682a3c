/*
 * Declares a localization contract that returns text by key, lists cultures by name and reports
 * changes through PropertyChanged.
 */
using System.ComponentModel;
using System.Globalization;
using System.Collections.Generic;

namespace DataAcquisition.Services.Localization
{
    public interface ILocalizationService : INotifyPropertyChanged
    {
        string this[string key] { get; }
        Dictionary<string, CultureInfo> AvailableCultures { get; }
        CultureInfo CurrentCulture { get; set; }
        void SwitchLanguage(string cultureName);
        void SetLanguage(string language);
    }
}
