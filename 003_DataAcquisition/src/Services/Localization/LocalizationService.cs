using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Markup;

namespace DataAcquisition.Services.Localization
{
    /// <summary>
    /// Exposes both a lazily created singleton and a public constructor, so separate instances can
    /// coexist.
    /// </summary>
    public class LocalizationService : ILocalizationService, INotifyPropertyChanged
    {
        private static LocalizationService _instance;
        public static LocalizationService Instance
        {
            get
            {
                // Not thread-safe; concurrent first access may create two instances.
                if (_instance == null)
                {
                    _instance = new LocalizationService();
                }
                return _instance;
            }
        }

        private ResourceManager _resourceManager;
        private CultureInfo _currentCulture;

        // Événement requis par INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        // Propriété pour accéder aux langues disponibles
        public Dictionary<string, CultureInfo> AvailableCultures { get; } =
        new Dictionary<string, CultureInfo>
        {
            ["English"] = new CultureInfo("en-US"),
            ["Français"] = new CultureInfo("fr-FR")
        };

        public LocalizationService()
        {
            _resourceManager = new ResourceManager("DataAcquisition.Properties.Resources",
                typeof(App).Assembly);
            _currentCulture = CultureInfo.CurrentCulture;
        }

        /// <summary>
        /// Missing keys return "[key]" instead of null, so unresolved bindings are visible in the
        /// UI.
        /// </summary>
        public string this[string key] =>
            _resourceManager.GetString(key, _currentCulture) ?? $"[{key}]";

        public CultureInfo CurrentCulture
        {
            get => _currentCulture;
            set
            {
                // Reference comparison; assigning an equal but distinct CultureInfo still triggers
                // the full update.
                if (_currentCulture != value)
                {
                    _currentCulture = value;

                    // Mettre à jour la culture système; les valeurs par défaut la gardent après
                    // la méthode async qui l'a choisie
                    CultureInfo.CurrentCulture = value;
                    CultureInfo.CurrentUICulture = value;
                    CultureInfo.DefaultThreadCurrentCulture = value;
                    CultureInfo.DefaultThreadCurrentUICulture = value;

                    // Notifier le changement
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

                    // Mettre à jour tous les composants UI
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        foreach (Window window in Application.Current.Windows)
                        {
                            window.Language = XmlLanguage.GetLanguage(_currentCulture.Name);
                        }
                    });
                }
            }
        }

        // Méthode pour changer de langue
        public void SwitchLanguage(string cultureName)
        {
            // Names must match the display keys exactly, e.g. "Français", not "fr-FR".
            if (AvailableCultures.ContainsKey(cultureName))
            {
                CurrentCulture = AvailableCultures[cultureName];
            }
        }

        public void SetLanguage(string language)
        {
            if (string.IsNullOrWhiteSpace(language))
                return;

            // Essayer d'abord par nom d'affichage (ex: "Français")
            if (AvailableCultures.TryGetValue(language, out var culture))
            {
                CurrentCulture = culture;
                return;
            }

            // Si pas trouvé, essayer de créer un CultureInfo à partir du nom
            try
            {
                // Accepts any culture name the system knows, even one without resources; lookups
                // then fall back to the neutral resources.
                var cultureInfo = new CultureInfo(language);
                CurrentCulture = cultureInfo;
            }
            catch (CultureNotFoundException)
            {
                // Si la culture n'existe pas, on garde la culture actuelle
            }
        }
    }
}
