using System;
using System.Threading.Tasks;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.ViewModels.Charts.Settings
{
    /// <summary>
    /// ViewModel pour les paramètres des Trend Tables.
    /// ✅ Build 88: Nettoyé des DeclaredChannels - utilise DataGridItems uniquement
    /// Hérite de BaseChartSettingsViewModel pour utiliser le système unifié DataGridItems.
    /// Propriétés spécifiques aux tableaux de tendances avec formatage personnalisable.
    /// </summary>
    public class TrendTableSettingsViewModel : BaseChartSettingsViewModel
    {
        #region Trend Table Specific Properties

        /// <summary>
        /// Durée d'affichage des tendances en secondes
        /// </summary>
        private int _trendDuration = 60;

        /// <summary>
        /// Durée d'affichage des tendances en secondes
        /// </summary>
        public int TrendDuration
        {
            get => _trendDuration;
            set
            {
                if (SetProperty(ref _trendDuration, value))
                {
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Afficher les timestamps dans le tableau
        /// </summary>
        private bool _showTimestamps = true;

        /// <summary>
        /// Afficher les timestamps dans le tableau
        /// </summary>
        public bool ShowTimestamps
        {
            get => _showTimestamps;
            set
            {
                if (SetProperty(ref _showTimestamps, value))
                {
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Afficher les statistiques (min/max/avg)
        /// </summary>
        private bool _showStatistics = true;

        /// <summary>
        /// Afficher les statistiques (min/max/avg)
        /// </summary>
        public bool ShowStatistics
        {
            get => _showStatistics;
            set
            {
                if (SetProperty(ref _showStatistics, value))
                {
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Nombre maximum de lignes à afficher
        /// </summary>
        private int _maxRows = 100;

        /// <summary>
        /// Nombre maximum de lignes à afficher
        /// </summary>
        public int MaxRows
        {
            get => _maxRows;
            set
            {
                if (SetProperty(ref _maxRows, value))
                {
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Défiler automatiquement vers les dernières valeurs
        /// </summary>
        private bool _autoScrollToLatest = true;

        /// <summary>
        /// Défiler automatiquement vers les dernières valeurs
        /// </summary>
        public bool AutoScrollToLatest
        {
            get => _autoScrollToLatest;
            set
            {
                if (SetProperty(ref _autoScrollToLatest, value))
                {
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Format d'affichage des nombres
        /// </summary>
        private string _numberFormat = "F3";

        /// <summary>
        /// Format d'affichage des nombres
        /// </summary>
        public string NumberFormat
        {
            get => _numberFormat;
            set
            {
                if (SetProperty(ref _numberFormat, value))
                {
                    OnSettingsChanged();
                }
            }
        }
        
        /// <summary>
        /// Le tableau de tendances n'affiche pas la colonne des axes Y (désactivé).
        /// Le tableau de tendances n'a pas besoin d'assignment d'axes Y car il affiche les valeurs brutes.
        /// </summary>
        public override bool ShowYAxisColumn => false;

        /// <summary>
        /// Le tableau de tendances n'affiche pas la colonne des types de fonctions (désactivé).
        /// Le tableau de tendances n'a pas besoin de visualisation des fonctions mathématiques.
        /// </summary>
        public override bool ShowFunctionTypeColumn => false;

        /// <summary>
        /// Le tableau de tendances désactive le DataGrid quand le filtre est inactif.
        /// </summary>
        public override bool ShouldDisableDataGridWhenFilterInactive => true;

        /// <summary>
        /// Le tableau de tendances ne doit jamais cocher automatiquement les canaux disponibles.
        /// Le tableau de tendances a une gestion tabulaire simple sans filtrage complexe
        /// </summary>
        public override bool ShouldAutoCheckFilterWhenFilterAll => false;
        #endregion

        #region Constructor

        /// <summary>
        /// Constructeur TrendTableSettingsViewModel via Dependency Injection.
        /// Cette classe ne doit PAS appeler SetChartReference() ou charger les settings.
        /// </summary>
        public TrendTableSettingsViewModel(
            IUnifiedCacheService unifiedCache,
            IChannelCacheService channelCacheService,
            IChartSettingsCacheService chartSettingsCacheService,
            IProjectManagerService projectManagerService,
            IPauseManagerService pauseManagerService,
            ITaskCacheService taskCacheService,
            BaseChartViewModel parentChart = null)
            : base(ChartType.TrendTable, unifiedCache, channelCacheService, chartSettingsCacheService, projectManagerService, taskCacheService, pauseManagerService, parentChart)
        {
        }

        #endregion
        
        #region Settings Management

        /// <summary>
        /// Surcharge pour sauvegarder les paramètres spécifiques aux Trend Tables dans TypeSpecificSettings.
        /// </summary>
        public override ChartSettings CreateLocalSettings()
        {
            var settings = base.CreateLocalSettings();

            // The dictionary is created when the base returns none, so the keys can always be
            // written. Same-named base entries are overwritten.
            if (settings.TypeSpecificSettings == null)
            {
                settings.TypeSpecificSettings = new System.Collections.Generic.Dictionary<string, object>();
            }

            // These six keys must match the ones read in LoadFromChartSettings exactly. Otherwise
            // the value is written but never restored on reload.
            settings.TypeSpecificSettings["TrendDuration"] = TrendDuration;
            settings.TypeSpecificSettings["ShowTimestamps"] = ShowTimestamps;
            settings.TypeSpecificSettings["ShowStatistics"] = ShowStatistics;
            settings.TypeSpecificSettings["MaxRows"] = MaxRows;
            settings.TypeSpecificSettings["AutoScrollToLatest"] = AutoScrollToLatest;
            settings.TypeSpecificSettings["NumberFormat"] = NumberFormat;

            return settings;
        }

        /// <summary>
        /// Surcharge pour charger les paramètres spécifiques aux Trend Tables depuis TypeSpecificSettings.
        /// </summary>
        public override void LoadFromChartSettings(ChartSettings settings)
        {
            base.LoadFromChartSettings(settings);
            
            // Base options are restored even when settings or its dictionary is null. In that case
            // all six table options keep their current values: initially 60 s, true, true, 100
            // rows, true and F3.
            if (settings?.TypeSpecificSettings == null)
            {
                return;  // Ne pas continuer si pas de settings
            }

            try
            {
                // Keys load in this order. If one throws, the catch below swallows it silently:
                // settings read before it stay applied, and later ones keep their current values.
                LoadIntSetting(settings, "TrendDuration", ref _trendDuration, nameof(TrendDuration));
                LoadBoolSetting(settings, "ShowTimestamps", ref _showTimestamps, nameof(ShowTimestamps));
                LoadBoolSetting(settings, "ShowStatistics", ref _showStatistics, nameof(ShowStatistics));
                LoadIntSetting(settings, "MaxRows", ref _maxRows, nameof(MaxRows));
                LoadBoolSetting(settings, "AutoScrollToLatest", ref _autoScrollToLatest, nameof(AutoScrollToLatest));
                LoadStringSetting(settings, "NumberFormat", ref _numberFormat, nameof(NumberFormat));
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Helper: Charger un paramètre int depuis TypeSpecificSettings
        /// </summary>
        private void LoadIntSetting(ChartSettings settings, string key, ref int field, string propertyName)
        {
            // Accepts a boxed int from settings built in memory, or a JsonElement from
            // System.Text.Json deserialization into Dictionary<string, object>. A missing key, any
            // other type, or a JSON number TryGetInt32 rejects (such as 50.5) leaves the field
            // unchanged.
            if (settings.TypeSpecificSettings.TryGetValue(key, out var value))
            {
                if (value is int intValue)
                {
                    // Writing through ref bypasses the property setter, so only PropertyChanged is
                    // raised, not OnSettingsChanged. No range check applies either: MaxRows 0
                    // loads and is caught only by ValidateTrendTableSettings.
                    field = intValue;
                    OnPropertyChanged(propertyName);
                }
                else if (value is System.Text.Json.JsonElement jsonElement && jsonElement.TryGetInt32(out int parsedValue))
                {
                    field = parsedValue;
                    OnPropertyChanged(propertyName);
                }
            }
        }

        /// <summary>
        /// Helper: Charger un paramètre bool depuis TypeSpecificSettings
        /// </summary>
        private void LoadBoolSetting(ChartSettings settings, string key, ref bool field, string propertyName)
        {
            if (settings.TypeSpecificSettings.TryGetValue(key, out var value))
            {
                // Only JSON true and false are accepted. A JSON string "true" or a number leaves
                // the field unchanged.
                if (value is bool boolValue)
                {
                    field = boolValue;
                    OnPropertyChanged(propertyName);
                }
                else if (value is System.Text.Json.JsonElement jsonElement &&
                         (jsonElement.ValueKind == System.Text.Json.JsonValueKind.True ||
                          jsonElement.ValueKind == System.Text.Json.JsonValueKind.False))
                {
                    field = jsonElement.GetBoolean();
                    OnPropertyChanged(propertyName);
                }
            }
        }

        /// <summary>
        /// Helper: Charger un paramètre string depuis TypeSpecificSettings
        /// </summary>
        private void LoadStringSetting(ChartSettings settings, string key, ref string field, string propertyName)
        {
            if (settings.TypeSpecificSettings.TryGetValue(key, out var value))
            {
                // An empty string is accepted as a format. A JSON null has ValueKind Null and is
                // skipped, keeping the current format. A blank format is repaired only by
                // ValidateTrendTableSettings.
                if (value is string stringValue)
                {
                    field = stringValue;
                    OnPropertyChanged(propertyName);
                }
                else if (value is System.Text.Json.JsonElement jsonElement &&
                         jsonElement.ValueKind == System.Text.Json.JsonValueKind.String)
                {
                    field = jsonElement.GetString();
                    OnPropertyChanged(propertyName);
                }
            }
        }


        /// <summary>
        /// Réaction spécifique aux changements de tâche pour les Trend Tables.
        /// SIMPLIFIÉ : Réaction minimale selon le pattern original
        /// </summary>
        protected virtual Task OnTaskChangedSpecificAsync(string oldTaskName, string newTaskName)
        {
            return Task.CompletedTask;
        }
        #endregion

        #region Validation
        /// <summary>
        /// Validation spécifique aux Trend Tables.
        /// </summary>
        public bool ValidateTrendTableSettings()
        {
            // A failing duration returns false before MaxRows or NumberFormat are looked at.
            if (TrendDuration <= 0)
            {
                return false;
            }

            // MaxRows has no upper bound here; any positive count passes.
            if (MaxRows <= 0)
            {
                return false;
            }

            // Reached only when both numeric checks passed, since an earlier false returns first.
            // A blank format is reset to F3 through the field, so neither PropertyChanged nor
            // OnSettingsChanged is raised for this change.
            if (string.IsNullOrWhiteSpace(NumberFormat))
            {
                _numberFormat = "F3";
            }

            return true;
        }

        #endregion
        #region Cleanup

        /// <summary>
        /// Nettoyage spécifique aux Trend Tables.
        /// </summary>
        public override void Cleanup()
        {
            base.Cleanup();
        }

        #endregion
    }
}
