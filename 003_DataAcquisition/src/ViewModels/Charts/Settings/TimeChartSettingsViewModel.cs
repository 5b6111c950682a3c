using System.Threading.Tasks;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts.Base;
using System.Collections.Generic;
using System;
using BaseChartSettingsViewModel = DataAcquisition.ViewModels.Charts.BaseChartSettingsViewModel;

namespace DataAcquisition.ViewModels.Charts.Settings
{
    /// <summary>
    /// ViewModel shim pour les réglages spécifiques à un Time Chart, héritant de BaseChartSettingsViewModel.
    /// </summary>
    public class TimeChartSettingsViewModel : BaseChartSettingsViewModel
    {
        #region Time Chart Properties (Builds 88-89)
        
        /// <summary>
        /// Durée de la fenêtre temporelle visible (en secondes).
        /// Ce paramètre contrôle la plage de temps affichée sur l'axe X.
        /// </summary>
        private int _timeWindow = 10;
        
        /// <summary>
        /// Obtient ou définit la durée de la fenêtre temporelle en secondes.
        /// </summary>
        public int TimeWindow 
        { 
            get => _timeWindow; 
            set 
            { 
                if (SetProperty(ref _timeWindow, value))
                {
                    OnSettingsChanged();
                    DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel", 
                        $"⏱️ TimeWindow changé: {value}s pour {ParentChart?.Title}");
                }
            } 
        }
        
        /// <summary>
        /// Active ou désactive le défilement automatique de l'axe temporel.
        /// Quand true, la fenêtre se déplace automatiquement en temps réel.
        /// </summary>
        private bool _autoScroll = true;
        
        /// <summary>
        /// Obtient ou définit si le graphique doit faire défiler automatiquement
        /// l'axe temporel pour afficher les données en temps réel.
        /// </summary>
        public bool AutoScroll 
        { 
            get => _autoScroll; 
            set 
            { 
                if (SetProperty(ref _autoScroll, value))
                {
                    OnSettingsChanged();
                    DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel", 
                        $"🔄 AutoScroll changé: {value} pour {ParentChart?.Title}");
                }
            } 
        }
        
        /// <summary>
        /// Type de fonction par défaut pour les Time Charts.
        /// </summary>
        public override string DefaultFunctionType => string.Empty;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructeur TimeChartSettingsViewModel via Dependency Injection.
        /// Cette classe ne doit PAS appeler SetChartReference() ou charger les settings.
        /// </summary>
        public TimeChartSettingsViewModel(
            IUnifiedCacheService unifiedCache,
            IChannelCacheService channelCacheService,
            IChartSettingsCacheService chartSettingsCacheService,
            IProjectManagerService projectManagerService,
            ITaskCacheService taskCacheService,
            IPauseManagerService pauseManagerService,
            BaseChartViewModel parentChart = null)
            : base((ChartType)(parentChart?.ChartType ?? ChartType.Unknown), unifiedCache, channelCacheService, chartSettingsCacheService, projectManagerService, taskCacheService, pauseManagerService, parentChart)
        {
            // The chart type given to the base comes from the parent chart and falls back to
            // ChartType.Unknown when no parent is passed.
            DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel", "✅ TimeChartSettingsViewModel créé via DI (Parent: " + (ParentChart?.Title ?? "null") + ")");
        }

        #endregion

        #region Settings Management

/// <summary>
/// ✅ Build 88: Surcharge CreateLocalSettings pour sauvegarder TimeWindow et AutoScroll dans TypeSpecificSettings
/// </summary>
        public override ChartSettings CreateLocalSettings()
        {
            var settings = base.CreateLocalSettings();
                
            // The base may return settings without a dictionary, so one is created here and both
            // keys can always be written. Same-named entries from the base are overwritten.
            if (settings.TypeSpecificSettings == null)
            {
                settings.TypeSpecificSettings = new Dictionary<string, object>();
            }
            
            // These key strings must match those read in LoadFromChartSettings exactly, or the
            // value is written but never restored on reload.
            settings.TypeSpecificSettings["TimeWindow"] = TimeWindow;           // ✅ Build 88: Fenêtre temporelle
            settings.TypeSpecificSettings["AutoScroll"] = AutoScroll;           // ✅ Build 88: Défilement automatique
            
            DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                $"💾 TimeChart settings créés: TimeWindow={TimeWindow}, AutoScroll={AutoScroll}");
            
            return settings;
        }


        /// <summary>
        /// Surcharge pour charger les paramètres spécifiques aux Time Charts depuis TypeSpecificSettings.
        /// </summary>
        public override void LoadFromChartSettings(ChartSettings settings)
        {
            // The base load runs first, even when settings is null, so shared options are restored
            // before the type-specific keys. A missing key keeps the field's current value,
            // initially 10 seconds and true.
            base.LoadFromChartSettings(settings);
            
            if (settings?.TypeSpecificSettings == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "TimeChartSettingsViewModel",
                    "⚠️ Aucun TypeSpecificSettings - utiliser valeurs par défaut");
                return;
            }

            // An exception here is only logged. A TimeWindow already read stays applied even if
            // reading AutoScroll then fails.
            try
            {
                // ✅ Charger TimeWindow (fenêtre temporelle)
                if (settings.TypeSpecificSettings.TryGetValue("TimeWindow", out var twValue))
                {
                    // Values arrive either as a boxed int, when settings were built in memory by
                    // CreateLocalSettings, or as a JsonElement once System.Text.Json has read them
                    // back into Dictionary<string, object>. Any other shape leaves the current
                    // value. So does a JSON number that TryGetInt32 rejects, such as 12.5 or one
                    // above int.MaxValue.
                    if (twValue is int twInt)
                    {
                        // Writes the field rather than the property, so loading raises only
                        // PropertyChanged and skips OnSettingsChanged and the setter log. No range
                        // check applies here: a stored 0 or -5 loads as is, and only
                        // ValidateTimeChartSettings rejects it.
                        _timeWindow = twInt;
                        OnPropertyChanged(nameof(TimeWindow));
                        DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                            $"✅ TimeWindow chargé: {twInt}");
                    }
                    else if (twValue is System.Text.Json.JsonElement twJson && twJson.TryGetInt32(out int twParsed))
                    {
                        _timeWindow = twParsed;
                        OnPropertyChanged(nameof(TimeWindow));
                        DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                            $"✅ TimeWindow chargé depuis JSON: {twParsed}");
                    }
                }
                
                // ✅ Charger AutoScroll (défilement automatique)
                if (settings.TypeSpecificSettings.TryGetValue("AutoScroll", out var asValue))
                {
                    // Only JSON true or false is accepted. A JSON string such as "true", or a
                    // number, is ignored and AutoScroll keeps its current value.
                    if (asValue is bool asBool)
                    {
                        _autoScroll = asBool;
                        OnPropertyChanged(nameof(AutoScroll));
                        DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                            $"✅ AutoScroll chargé: {asBool}");
                    }
                    else if (asValue is System.Text.Json.JsonElement asJson && 
                             (asJson.ValueKind == System.Text.Json.JsonValueKind.True || 
                              asJson.ValueKind == System.Text.Json.JsonValueKind.False))
                    {
                        _autoScroll = asJson.GetBoolean();
                        OnPropertyChanged(nameof(AutoScroll));
                        DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                            $"✅ AutoScroll chargé depuis JSON: {_autoScroll}");
                    }
                }
                
                DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                    $"✅ Settings Time Chart chargés: TimeWindow={TimeWindow}, AutoScroll={AutoScroll}");
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, "TimeChartSettingsViewModel",
                    $"❌ Erreur chargement TimeChart settings: {ex.Message}");
            }
        }


        /// <summary>
        /// Réaction spécifique aux changements de tâche pour Time Charts.
        /// SIMPLIFIÉ : Logs minimaux + réaction de base
        /// </summary>
        protected virtual Task OnTaskChangedSpecificAsync(string oldTaskName, string newTaskName)
        {
            DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                $"🔄 TimeChart: Réaction au changement de tâche pour {ParentChart?.Title}");
            DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                $"   Old Task: {oldTaskName}");
            DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                $"   New Task: {newTaskName}");
            
            return Task.CompletedTask;
        }
        #endregion

        #region Validation    
        /// <summary>
        /// Validation spécifique aux Time Charts.
        /// </summary>
        public bool ValidateTimeChartSettings()
        {
            if (TimeWindow <= 0)
            {
                DebugHelper.Log(DebugLevel.Error, "TimeChartSettingsViewModel",
                    $"❌ TimeWindow invalide: {TimeWindow}");
                return false;
            }

            // Above 300 seconds only a warning is logged and the method still returns true; for
            // example, 600 passes. Only zero or negative values fail.
            if (TimeWindow > 300) // 5 minutes max
            {
                DebugHelper.Log(DebugLevel.Warning, "TimeChartSettingsViewModel",
                    $"⚠️ TimeWindow très élevé: {TimeWindow}s");
            }

            return true;
        }
        #endregion

        #region Cleanup

        /// <summary>
        /// Nettoyage spécifique aux Time Charts.
        /// </summary>
        public override void Cleanup()
        {
            DebugHelper.Log(DebugLevel.Info, "TimeChartSettingsViewModel",
                $"🧹 TimeChartSettingsViewModel cleanup pour {ParentChart?.Title}");
            base.Cleanup();
        }
        #endregion
    }
}
