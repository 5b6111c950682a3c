/*
 * Drives a power gauge by holding a current power value and a maximum, and exposing their ratio as
 * a percentage. The value comes from two sources. A 100 ms DispatcherTimer (and the base
 * UpdateChart hook) writes a random value below MaxPower. ApplySettingsAndSubscriptions registers
 * one acquisition-service subscription per configured channel, and each callback feeds the last
 * sample of the received SignalData into CurrentPower. Both paths marshal the write to the UI
 * thread and raise PowerPercentage explicitly. Pause, resume, activity changes and suspension
 * start or stop the timer according to IsActive, IsPlaying and IsPaused, and Dispose detaches the
 * timer before the base cleanup.
 */
using DataAcquisition.Models;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Helpers;
using System;
using System.Linq;
using System.Windows.Threading;

namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// ViewModel pour PowerMeter - compatible avec architecture abonnements
    /// </summary>
    public class PowerMeterChartViewModel : BaseChartViewModel, ISuspendable
    {
        /// <summary>
        /// Upper bound of the simulated values and the denominator of PowerPercentage; the
        /// constructor sets it to 1000 again.
        /// </summary>
        private double _maxPower = 1000;
        private double _currentPower;
        /// <summary>
        /// Created in InitializePowerUpdateTimer and nulled in Dispose; every start or stop uses ?.
        /// so calls after disposal or after a failed initialization do nothing.
        /// </summary>
        private DispatcherTimer _powerUpdateTimer;
        /// <summary>
        /// Kept here so IsSuspended can read the global pause flag.
        /// </summary>
        private readonly IPauseManagerService _pauseManagerService;

        public double CurrentPower
        {
            get => _currentPower;
            set => SetProperty(ref _currentPower, value);
        }

        public double MaxPower
        {
            get => _maxPower;
            set => SetProperty(ref _maxPower, value);
        }

        /// <summary>
        /// Example: CurrentPower 250 and MaxPower 1000 give 25. A MaxPower of zero or less yields 0
        /// instead of dividing. There is no upper clamp, so a channel value above MaxPower gives
        /// more than 100. Being computed, it is notified by hand after each CurrentPower update
        /// below.
        /// </summary>
        public double PowerPercentage => MaxPower > 0 ? (CurrentPower / MaxPower) * 100 : 0;

        public PowerMeterChartViewModel(
            IDataAcquisitionService acquisitionService,
            WorkspaceViewModel workspaceViewModel,
            IUnifiedCacheService unifiedCache,
            IDialogService dialogService,
            IProjectManagerService projectManager,
            IPauseManagerService pauseManagerService,
            string chartId = null)
            : base(string.Empty, ChartType.PowerMeter, acquisitionService, workspaceViewModel, dialogService, projectManager, unifiedCache, pauseManagerService, chartId)
        {
            // Assigned before InitializePowerUpdateTimer, which reads IsPlaying as set by base
            // construction and may start the timer at once.
            _pauseManagerService = pauseManagerService;
            MaxPower = 1000;
            CurrentPower = 0;

            // Initialize timer for power updates
            InitializePowerUpdateTimer();

            DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                $"✅ PowerMeterChartViewModel créé: {Title}");
        }

        #region ISuspendable Implementation
        /// <summary>
        /// Reflects only the global pause state, not whether Suspend was called on this chart;
        /// `new` hides the base member rather than overriding it.
        /// </summary>
        public new bool IsSuspended => _pauseManagerService.IsGlobalPaused;

        public new void Suspend()
        {
            // Stops local updates and drops every channel subscription; Resume rebuilds the
            // subscriptions.
            _powerUpdateTimer?.Stop();
            UnsubscribeAll();
            DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                $"💤 PowerMeter suspendu: {Title} (ID: {ChartId})");
        }

        public new void Resume()
        {
            // The timer restarts only when the chart is active, playing and not paused; the
            // subscriptions below are rebuilt regardless of these flags.
            if (IsActive && IsPlaying && !IsPaused)
            {
                _powerUpdateTimer?.Start();
            }
            // Without settings nothing is resubscribed, so a resumed chart would receive only
            // timer values.
            if (SettingsViewModel != null)
            {
                ApplySettingsAndSubscriptions();
            }
            DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                $"▶️ PowerMeter repris: {Title} (ID: {ChartId})");
        }
        #endregion

        private void InitializePowerUpdateTimer()
        {
            try
            {
                // A 100 ms interval gives ten ticks per second.
                _powerUpdateTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100) // 10 FPS update for smooth gauge animation
                };
                _powerUpdateTimer.Tick += OnPowerUpdateTimerTick;

                // If playback has not started yet, OnResumed or OnActivityChanged starts the timer
                // later.
                if (IsPlaying)
                    _powerUpdateTimer.Start();

                DebugHelper.Log(DebugLevel.Debug, "PowerMeterChartViewModel", 
                    $"Timer puissance initialisé pour {Title}");
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed; _powerUpdateTimer may then stay null, leaving
                // every ?. start or stop inert.
                DebugHelper.LogException("PowerMeterChartViewModel", ex, 
                    "Erreur initialisation timer puissance");
            }
        }

        private void OnPowerUpdateTimerTick(object sender, EventArgs e)
        {
            // A tick does nothing once the chart is disposed, inactive or paused, even if the
            // timer is still running.
            if (IsDisposed || !IsActive || IsPaused) return;

            try
            {
                UpdatePowerValue();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("PowerMeterChartViewModel", ex, 
                    "Erreur mise à jour puissance");
            }
        }

        private void UpdatePowerValue()
        {
            // Generate simulated power value
            var random = new Random();
            // NextDouble lies in [0, 1), so the value lies in [0, MaxPower). A draw of 0.42371
            // with MaxPower 1000 gives 423.71.
            var newPower = random.NextDouble() * MaxPower;
            
            // Marshal UI updates to UI thread
            InvokeOnUIThread(() =>
            {
                // Rounded to two decimals, e.g. 423.7149 becomes 423.71.
                CurrentPower = Math.Round(newPower, 2);

                // Update percentage property
                OnPropertyChanged(nameof(PowerPercentage));
            });
        }

        // Implémentation UpdateChart pour timer base
        protected override void UpdateChart()
        {
            // The base timer path uses the same simulated source, guarded by the pause and
            // activity flags.
            if (!IsPaused && IsActive)
            {
                UpdatePowerValue();
            }
        }

        // Implémentation ApplySettingsAndSubscriptions ultra-simple
        public override void ApplySettingsAndSubscriptions()
        {
            // This return comes before UnsubscribeAll, so a missing SettingsViewModel leaves any
            // existing subscriptions in place.
            if (SettingsViewModel == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "PowerMeterChartViewModel", 
                    $"⚠️ SettingsViewModel null pour {Title}");
                return;
            }
            
            DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                $"🔄 ApplySettingsAndSubscriptions pour {Title}");
            
            // IMPORTANT: Se désabonner d'abord pour éviter les subscriptions multiples
            UnsubscribeAll();
            
            // Create subscriptions
            if (SettingsViewModel.DataGridItems != null && SettingsViewModel.DataGridItems.Any())
            {
                int subscriptionCount = 0;
                foreach (var channelConfig in SettingsViewModel.DataGridItems)
                {
                    // An empty channel name or the literal "None" marks an unassigned row, which
                    // is skipped.
                    if (!string.IsNullOrEmpty(channelConfig.ChannelName) && 
                        channelConfig.ChannelName != "None")
                    {
                        // Each channel has its own try, so one failing subscription neither stops
                        // the others nor is counted.
                        try
                        {
                            // Create unique subscription ID for this chart and channel using ItemId for stability
                            string subscriptionId = $"{ChartId}-{channelConfig.ItemId}";

                            // Create signal processing config
                            var processingConfig = new Models.SignalProcessingConfig
                            {
                                ChartId = ChartId,
                                ChannelName = channelConfig.ChannelName,
                                ApplyFilter = channelConfig.IsFilterSelected && SettingsViewModel.IsFilterActive,
                                FilterType = SettingsViewModel.SelectedFilterType,
                                FilterName = SettingsViewModel.SelectedFilterName,
                                LowerFrequency = double.TryParse(SettingsViewModel.LowerFrequency, out double lf) ? lf : 0,
                                UpperFrequency = double.TryParse(SettingsViewModel.UpperFrequency, out double uf) ? uf : 0,
                                Function = channelConfig.FunctionType ?? "Raw" // Use per-channel function
                            };

                            // Subscribe to data acquisition with signal data callback
                            if (_acquisitionService != null)
                            {
                                // The id is ChartId joined to ItemId by a dash, e.g. "c1-3". The
                                // filter applies only when the row is selected and the filter is
                                // globally active. Unparsable frequency text becomes 0, and a null
                                // function becomes "Raw". The lambda captures this row's
                                // channelConfig, so each callback knows its channel.
                                _acquisitionService.Subscribe(subscriptionId, processingConfig, 
                                    (signalData) => OnSignalDataReceived(signalData, channelConfig));
                                // Counted only when a subscription call was actually made, i.e.
                                // with a non-null service.
                                subscriptionCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            DebugHelper.LogException("PowerMeterChartViewModel", ex, 
                                $"Erreur abonnement pour {channelConfig.ChannelName}");
                        }
                    }
                }
                // The logged total excludes skipped rows and failed subscriptions.
                DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                    $"✅ {subscriptionCount} abonnements créés pour {Title}");
            }
        }

        /// <summary>
        /// Applies the same disposed, inactive and paused guard as the timer. Exceptions from
        /// processing are logged here rather than propagating back into the acquisition service
        /// callback.
        /// </summary>
        private void OnSignalDataReceived(SignalData signalData, BaseChartSettingsViewModel.ChannelConfigItem channelConfig)
        {
            if (IsDisposed || !IsActive || IsPaused) return;

            try
            {
                // Process received signal data for power calculation
                ProcessSignalData(signalData, channelConfig);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("PowerMeterChartViewModel", ex, 
                    $"Erreur ProcessSignalData pour {Title}");
            }
        }

        protected override void ProcessSignalData(SignalData signalData, BaseChartSettingsViewModel.ChannelConfigItem channelConfig)
        {
            // A null or empty sample block is ignored, leaving the previous CurrentPower
            // displayed.
            if (signalData?.Samples == null || signalData.Samples.Length == 0)
                return;

            // Only the last sample of each block is shown, e.g. [12.1, 13.4, 14.057] gives 14.06.
            // With several subscribed channels, whichever callback runs last sets the gauge.
            try
            {
                // Convert signal data to power value
                double powerValue = signalData.Samples.Length > 0 ? signalData.Samples[signalData.Samples.Length - 1] : 0;
                
                // Marshal UI update to UI thread
                InvokeOnUIThread(() =>
                {
                    // Update the gauge with new power value
                    CurrentPower = Math.Round(powerValue, 2);
                    OnPropertyChanged(nameof(PowerPercentage));
                });

                DebugHelper.Log(DebugLevel.Debug, "PowerMeterChartViewModel", 
                    $"Puissance mise à jour: {CurrentPower}W pour {Title}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("PowerMeterChartViewModel", ex, 
                    "Erreur traitement données puissance");
            }
        }

        protected override void OnPaused()
        {
            // Base pause handling runs first, then the local timer stops.
            base.OnPaused();
            _powerUpdateTimer?.Stop();
            DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                $"Power Meter en pause: {Title}");
        }

        protected override void OnResumed()
        {
            base.OnResumed();
            // Activity is not checked here; a resumed but inactive chart runs the timer, and its
            // ticks are dropped by the tick guard.
            if (IsPlaying)
                _powerUpdateTimer?.Start();
            DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                $"Power Meter repris: {Title}");
        }

        protected override void OnActivityChanged()
        {
            base.OnActivityChanged();

            // The timer runs only while the chart is both active and playing; any other
            // combination stops it.
            if (IsActive && IsPlaying)
                _powerUpdateTimer?.Start();
            else
                _powerUpdateTimer?.Stop();
        }

        /// <summary>
        /// Declared async void, so callers cannot await completion. Exceptions from the timer
        /// teardown or CleanupAsync are caught and logged here.
        /// </summary>
        public override async void Dispose()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                    $"Nettoyage PowerMeterChartViewModel: {Title}");

                // Arrêter le timer
                if (_powerUpdateTimer != null)
                {
                    _powerUpdateTimer.Stop();
                    // Detaching the handler and nulling the field prevents further ticks, and it
                    // turns later ?. start or stop calls into no-ops.
                    _powerUpdateTimer.Tick -= OnPowerUpdateTimerTick;
                    _powerUpdateTimer = null;
                }

                // Appeler CleanupAsync
                await CleanupAsync();

                // Logged only after CleanupAsync completes without throwing.
                DebugHelper.Log(DebugLevel.Info, "PowerMeterChartViewModel", 
                    $"✅ PowerMeterChartViewModel nettoyé: {Title}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("PowerMeterChartViewModel", ex, 
                    "Erreur cleanup PowerMeterChartViewModel");
            }
        }
    }
}
