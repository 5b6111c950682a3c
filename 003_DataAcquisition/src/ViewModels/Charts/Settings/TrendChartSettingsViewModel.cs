/*
 * Keeps the Trend-chart-specific settings (a duration in seconds and a marker toggle) on top of
 * the shared chart settings view model. It saves them into, and reads them back from, the
 * TypeSpecificSettings dictionary of ChartSettings. Setters notify and call OnSettingsChanged only
 * on a real change, while loading writes the backing fields directly and raises only
 * property-changed. Loading accepts plain CLR values and also System.Text.Json JsonElement values,
 * which is the form they take after JSON deserialization. Virtual channels are added to
 * AvailableChannels by name, or become ChannelConfigItem rows in DataGridItems with a color taken
 * from a palette of unused colors.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts.Base;
using System.Linq;
using System.Diagnostics; 
using BaseChartSettingsViewModel = DataAcquisition.ViewModels.Charts.BaseChartSettingsViewModel;

namespace DataAcquisition.ViewModels.Charts.Settings
{
    /// <summary>
    /// ViewModel pour les paramètres des Trend Charts.
    /// ✅ Build 88: Nettoyé des DeclaredChannels - utilise DataGridItems uniquement
    /// Hérite de BaseChartSettingsViewModel pour utiliser le système unifié DataGridItems
    /// </summary>
    public class TrendChartSettingsViewModel : BaseChartSettingsViewModel
    {
        #region Trend Chart Properties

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
                // SetProperty returns true only when the value actually differs, so setting 60
                // when the duration is already 60 neither notifies nor calls OnSettingsChanged.
                if (SetProperty(ref _trendDuration, value))
                {
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// Afficher les marqueurs de données
        /// </summary>
        private bool _showMarkers = true;

        /// <summary>
        /// Afficher les marqueurs de données
        /// </summary>
        public bool ShowMarkers
        {
            get => _showMarkers;
            set
            {
                // Same change-only rule as TrendDuration: OnSettingsChanged runs only when the
                // flag really flips.
                if (SetProperty(ref _showMarkers, value))
                {
                    OnSettingsChanged();
                }
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Constructeur TrendChartSettingsViewModel via Dependency Injection.
        /// Cette classe ne doit PAS appeler SetChartReference() ou charger les settings.
        /// </summary>
        public TrendChartSettingsViewModel(
            IUnifiedCacheService unifiedCache,
            IChannelCacheService channelCacheService,
            IChartSettingsCacheService chartSettingsCacheService,
            IProjectManagerService projectManagerService,
            IPauseManagerService pauseManagerService,
            ITaskCacheService taskCacheService,
            BaseChartViewModel parentChart = null)
            : base(ChartType.Trend, unifiedCache, channelCacheService, chartSettingsCacheService, projectManagerService, taskCacheService, pauseManagerService, parentChart)
        {
        }

        #endregion
        
        #region Settings Management

        /// <summary>
        /// Surcharge pour sauvegarder les paramètres spécifiques aux Trend Charts dans TypeSpecificSettings.
        /// </summary>
        public override ChartSettings CreateLocalSettings()
        {
            // The base builds the common settings first, and the two Trend keys are written on top
            // of that object.
            var settings = base.CreateLocalSettings();

            // The base can return a null dictionary, so one is created before the keys are written
            // into it.
            if (settings.TypeSpecificSettings == null)
            {
                settings.TypeSpecificSettings = new Dictionary<string, object>();
            }

            // The indexer overwrites an existing entry, so a second call replaces the value
            // instead of failing on a duplicate key.
            settings.TypeSpecificSettings["TrendDuration"] = TrendDuration;
            settings.TypeSpecificSettings["ShowMarkers"] = ShowMarkers;

            return settings;
        }

        /// <summary>
        /// Surcharge pour charger les paramètres spécifiques aux Trend Charts depuis TypeSpecificSettings.
        /// </summary>
        public override void LoadFromChartSettings(ChartSettings settings)
        {
           // ✅ LOG ULTRA-VISIBLE AVEC ERROR
            DebugHelper.Log(DebugLevel.Error, "TrendChartSettingsViewModel",
                $"🟠🟠🟠 TrendChartSettingsViewModel.LoadFromChartSettings APPELÉ");
            DebugHelper.Log(DebugLevel.Error, "TrendChartSettingsViewModel",
                $"   ParentChart.Title: '{ParentChart?.Title}'");
            DebugHelper.Log(DebugLevel.Error, "TrendChartSettingsViewModel",
                $"   ChartType: {CurrentChartType}");
            DebugHelper.Log(DebugLevel.Error, "TrendChartSettingsViewModel",
                $"   settings={(settings == null ? "NULL" : "EXISTS")}");
                
            // ⚠️ Vérification SPÉCIFIQUE: Trend Charts DOIVENT avoir des settings
            base.LoadFromChartSettings(settings);
            // base.LoadFromChartSettings has already run with the null settings before this check.
            // This return only skips the Trend keys, so TrendDuration and ShowMarkers keep their
            // current values.
            if (settings == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "TrendChartSettingsViewModel",
                    $"🟢 ⚠️ settings=NULL - IGNORER cet appel (attendre le vrai chargement)");
                return;  // Ne pas continuer si pas de settings
            }

            if (settings.TypeSpecificSettings == null)
            {
                return;
            }
                
            // Any exception while reading is caught and discarded. Fields assigned before the
            // failure keep their new values.
            try
            {
                // A missing key leaves the current value. A JSON number such as 120 arrives as a
                // JsonElement and is read by TryGetInt32. A value like 12.5 or "120" matches
                // neither branch and is ignored.
                if (settings.TypeSpecificSettings.TryGetValue("TrendDuration", out var durationValue))
                {
                    if (durationValue is int durationInt)
                    {
                        // The field is written directly rather than through the property, so
                        // loading only refreshes bindings and does not call OnSettingsChanged.
                        _trendDuration = durationInt;
                        OnPropertyChanged(nameof(TrendDuration));
                    }
                    else if (durationValue is System.Text.Json.JsonElement durationJson &&
                             durationJson.TryGetInt32(out int durationParsed))
                    {
                        _trendDuration = durationParsed;
                        OnPropertyChanged(nameof(TrendDuration));
                    }
                }

                if (settings.TypeSpecificSettings.TryGetValue("ShowMarkers", out var markersValue))
                {
                    if (markersValue is bool markersBool)
                    {
                        _showMarkers = markersBool;
                        OnPropertyChanged(nameof(ShowMarkers));
                    }
                    else if (markersValue is System.Text.Json.JsonElement markersJson &&
                             (markersJson.ValueKind == System.Text.Json.JsonValueKind.True ||
                              markersJson.ValueKind == System.Text.Json.JsonValueKind.False))
                    {
                        // Only the True and False kinds reach here, because GetBoolean throws on
                        // any other JsonValueKind, such as a string "true".
                        _showMarkers = markersJson.GetBoolean();
                        OnPropertyChanged(nameof(ShowMarkers));
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion
        
        #region Virtual Channels Management
        
        /// <summary>
        /// Ajoute un canal virtuel aux canaux disponibles pour ce Trend Chart.
        /// </summary>
        public void AddVirtualChannel(string virtualChannelName, VirtualSignalType signalType)
        {
            // A null or empty name is ignored without logging.
            if (string.IsNullOrEmpty(virtualChannelName))
                return;

            try
            {
                // The Contains check keeps AvailableChannels free of duplicate names. A null list
                // makes the call do nothing.
                if (AvailableChannels != null && !AvailableChannels.Contains(virtualChannelName))
                {
                    AvailableChannels.Add(virtualChannelName);
                    DebugHelper.Log(DebugLevel.Info, "TrendTableSettingsViewModel",
                        $"✅ Canal virtuel ajouté aux disponibles: {virtualChannelName}");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Info, "TrendTableSettingsViewModel",
                    $"❌ Erreur ajout canal virtuel: {ex.Message}");
            }
        }
        
        public void RemoveVirtualChannel(string virtualChannelName)
        {
            if (string.IsNullOrEmpty(virtualChannelName))
                return;

            try
            {
                // Removal happens only if the name is present, so removing an unknown name is a
                // silent no-op.
                if (AvailableChannels != null && AvailableChannels.Contains(virtualChannelName))
                {
                    AvailableChannels.Remove(virtualChannelName);
                    DebugHelper.Log(DebugLevel.Info, "TrendTableSettingsViewModel",
                        $"✅ Canal virtuel supprimé des disponibles: {virtualChannelName}");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Info, "TrendTableSettingsViewModel",
                    $"❌ Erreur suppression canal virtuel: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Ajoute un canal virtuel de type angle de balance dans DataGridItems
        /// </summary>
        public void AddVirtualBalanceAngleChannel(string virtualChannelName, string referenceChannel, string signalChannel, double phaseOffsetDegrees)
        {
            try
            {
                // A row whose ChannelName already matches makes the call a no-op, so the same
                // balance channel is never added twice.
                if (DataGridItems?.FirstOrDefault(item => item.ChannelName == virtualChannelName) != null)
                {
                    DebugHelper.Log(DebugLevel.Debug, "TrendChartSettingsViewModel", "ℹ️ Canal " + virtualChannelName + " existe déjà");
                    return;
                }

                // For example, the name "V1" with channels "A" and "B" gives the DisplayName "V1
                // (Balance: A→B)". The row gets a fresh GUID id, is enabled and virtual, uses
                // FunctionType "BalanceAngle", sits on axis "y1" and starts unselected in the
                // filter.
                var newVirtualChannel = new ChannelConfigItem
                {
                    ItemId = Guid.NewGuid().ToString(),
                    ChannelName = virtualChannelName,
                    DisplayName = virtualChannelName + " (Balance: " + referenceChannel + "→" + signalChannel + ")",
                    IsEnabled = true,
                    IsVirtual = true,
                    FunctionType = "BalanceAngle",
                    Color = GetNextColor(),
                    IsFilterSelected = false,
                    YAxis = "y1"
                };

                DataGridItems.Add(newVirtualChannel);
                DebugHelper.Log(DebugLevel.Info, "TrendChartSettingsViewModel",
                    "✅ Canal balance angle ajouté: " + virtualChannelName);
            }
            catch (Exception ex)
            {
                // The failure is only logged. No exception reaches the caller.
                DebugHelper.LogException("TrendChartSettingsViewModel", ex, "Erreur AddVirtualBalanceAngleChannel");
            }
        }
        
        /// <summary>
        /// Obtient la prochaine couleur en cycle pour un canal virtuel
        /// </summary>
        protected Color GetNextColor()
        {
            var colors = new Color[] 
            { 
                Colors.Red, Colors.Blue, Colors.Green, Colors.Orange, 
                Colors.Purple, Colors.Brown, Colors.Pink, Colors.Teal 
            };

            // These are the colors already used by rows. When DataGridItems is null the list is
            // empty, so the first palette color, Red, is returned.
            var usedColors = DataGridItems?.Select(item => item.Color).ToList() ?? new List<Color>();
            
            // The palette is scanned in order and the first unused color wins. If the rows already
            // use Red and Blue, Green is returned.
            foreach (var color in colors)
            {
                if (!usedColors.Contains(color))
                    return color;
            }
            
            // Once all eight palette colors are in use, a random RGB color is produced, and it may
            // match a color that is already taken.
            var random = new Random();
            return Color.FromRgb((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256));
        }
        
        #endregion
        
        /// <summary>
        /// Réaction spécifique aux changements de tâche pour le filtrage des canaux.
        /// SIMPLIFIÉ : Réactions minimales selon le pattern original
        /// </summary>
        protected virtual Task OnTaskChangedSpecificAsync(string oldTaskName, string newTaskName)
        {
            // Trend charts have no specific reaction to a task change, so the task completes at
            // once.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Validation spécifique aux Trend Charts.
        /// </summary>
        public bool ValidateTrendChartSettings()
        {
            // Only the duration is checked: 0 or -5 gives false, and any positive value passes.
            // ShowMarkers is not validated.
            if (TrendDuration <= 0)
            {
                return false;
            }

            return true;
        }

        #region Cleanup

        /// <summary>
        /// Nettoyage spécifique aux Trend Charts.
        /// </summary>
        public override void Cleanup()
        {
            // There is no Trend-specific cleanup; all the work is done by the base Cleanup.
            base.Cleanup();
        }

        #endregion
    }
}
