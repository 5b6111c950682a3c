/*
 * Sends periodic channel statistics from the signal broadcaster to a remote HTTP endpoint as JSON.
 * Initialize stores the broadcaster and cache, applies the current application config and
 * subscribes to config changes. ApplyConfig attaches or detaches OnSnapshot from the broadcaster
 * only when remote monitoring switches state. OnSnapshot skips most snapshots and, on every
 * thirtieth non-empty one, builds a payload with BuildPayload and POSTs it, logging the status or
 * the failure. Dispose removes both subscriptions and disposes the HttpClient.
 */
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Services.Caching;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace DataAcquisition.Services.Remote
{
    public interface IDataBridge : IDisposable
    {
        /// <summary>
        /// Must be called before use with a non-null broadcaster, since enabling remote monitoring
        /// subscribes to it.
        /// </summary>
        void Initialize(SignalBroadcaster broadcaster, IUnifiedCacheService unifiedCache);
        bool IsEnabled { get; }
    }

    public class DataBridge : IDataBridge
    {
        /// <summary>
        /// Shared instance; the public constructor still allows separate instances, each with its
        /// own HttpClient.
        /// </summary>
        public static DataBridge Instance { get; } = new DataBridge();

        private readonly HttpClient _http;

        // ✅ Init null — reçus via Initialize()
        private SignalBroadcaster _broadcaster = null;
        private IUnifiedCacheService _unifiedCache = null;

        // ✅ Config remote — chargée via Initialize() depuis IUnifiedCacheService
        private string _serverUrl = "https://remote-server.example";
        private string _siteId = "Site_1";
        private bool _isEnabled = false;
        public bool IsEnabled => _isEnabled;

        private bool _isDisposed = false;
        /// <summary>
        /// Counts non-empty snapshots since the last push; with PROCESS_EVERY at 30, snapshots 30,
        /// 60, 90 and so on are sent and the 29 in between are dropped.
        /// </summary>
        private int _counter = 0;
        private const int PROCESS_EVERY = 30;

        public DataBridge()
        {
            _http = new HttpClient();
            _http.Timeout = TimeSpan.FromSeconds(5);
        }

        public void Initialize(SignalBroadcaster broadcaster, IUnifiedCacheService unifiedCache)
        {
            // The broadcaster is stored before ApplyConfig runs because ApplyConfig may subscribe
            // to it.
            _broadcaster = broadcaster;
            _unifiedCache = unifiedCache;

            // ✅ Charger la config actuelle au démarrage
            ApplyConfig(unifiedCache.GetApplicationConfig());

            // ✅ S'abonner aux changements de config en live
            unifiedCache.ApplicationChanged += OnApplicationConfigChanged;

            DebugHelper.Log(DebugLevel.Info, "DataBridge",
                $"✅ Initialisé — Remote={_isEnabled} SiteId={_siteId}", "Initialize");
        }

        // ✅ Applique la config remote — appelé au démarrage ET à chaque changement
        private void ApplyConfig(Configuration.ApplicationConfig config)
        {
            // A null config leaves the previous URL, site id and enabled state unchanged.
            if (config == null) return;

            // Null config values fall back to the same defaults the fields start with.
            _serverUrl = config.RemoteServerUrl ?? "https://remote-server.example";
            _siteId = config.RemoteSiteId ?? "Site_1";

            // Comparing with the previous state means a repeated RemoteMonitoring=true does not
            // subscribe OnSnapshot twice, and a repeated false does not try to remove a handler
            // that was never added.
            bool wasEnabled = _isEnabled;
            _isEnabled = config.RemoteMonitoring;

            // ✅ Abonnement / désabonnement au broadcaster selon la config
            if (_isEnabled && !wasEnabled)
            {
                _broadcaster.SignalSnapshotReady += OnSnapshot;
                DebugHelper.Log(DebugLevel.Info, "DataBridge", "▶️ Remote monitoring activé", "ApplyConfig");
            }
            else if (!_isEnabled && wasEnabled)
            {
                _broadcaster.SignalSnapshotReady -= OnSnapshot;
                DebugHelper.Log(DebugLevel.Info, "DataBridge", "⏹️ Remote monitoring désactivé", "ApplyConfig");
            }
        }

        // ✅ Réagit aux changements de config en live — sans redémarrage
        private void OnApplicationConfigChanged(object sender, ConfigurationChangedEventArgs<Configuration.ApplicationConfig> e)
        {
            ApplyConfig(e.NewValue);
        }

        private async void OnSnapshot(object sender, SignalSnapshotEventArgs e)
        {
            if (!_isEnabled || _isDisposed) return;
            // Null or empty statistics return before the counter is advanced, so they never count
            // toward a push.
            if (e?.Statistics == null || e.Statistics.Count == 0) return;

            _counter++;
            if (_counter < PROCESS_EVERY) return;
            _counter = 0;

            try
            {
                var payload = BuildPayload(e);
                var json = JsonSerializer.Serialize(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                var response = await _http.PostAsync(_serverUrl + "/api/push", content, cts.Token);

                // Only the status code is logged, so a non-success response is not handled as an
                // error.
                DebugHelper.Log(DebugLevel.Debug, "DataBridge",
                    $"📤 Push: {e.Statistics.Count} canaux → {response.StatusCode}", "OnSnapshot");
            }
            catch (Exception ex)
            {
                // Timeouts, network and serialization errors are logged at Debug level and not
                // rethrown. The counter has already been reset, so the next attempt comes after
                // another 30 snapshots.
                DebugHelper.Log(DebugLevel.Debug, "DataBridge",
                    $"⚠️ Push échoué: {ex.Message}", "OnSnapshot");
            }
        }

        private object BuildPayload(SignalSnapshotEventArgs e)
        {
            var channels = new Dictionary<string, object>();

            // ✅ Parcourir les statistiques — structure exacte de ChannelStatistics
            foreach (var kvp in e.Statistics)
            {
                var stat = kvp.Value;
                // Each value has NaN replaced by 0 and is rounded to 4 decimals, so 1.234567
                // becomes 1.2346.
                double mean = double.IsNaN(stat.Mean) ? 0 : Math.Round(stat.Mean, 4);
                double rms = double.IsNaN(stat.RMS) ? 0 : Math.Round(stat.RMS, 4);
                double min = double.IsNaN(stat.Min) ? 0 : Math.Round(stat.Min, 4);
                double max = double.IsNaN(stat.Max) ? 0 : Math.Round(stat.Max, 4);
                double p2p = double.IsNaN(stat.PeakToPeak) ? 0 : Math.Round(stat.PeakToPeak, 4);
                // Amplitudes are checked for NaN like the other values, so a NaN amplitude becomes
                // 0.
                double a1x = double.IsNaN(stat.Amplitude1X) ? 0 : Math.Round(stat.Amplitude1X, 4);
                // Phases keep one decimal, so 123.456 becomes 123.5.
                double p1x = double.IsNaN(stat.Phase1X) ? 0 : Math.Round(stat.Phase1X, 1);
                double a2x = double.IsNaN(stat.Amplitude2X) ? 0 : Math.Round(stat.Amplitude2X, 4);
                double p2x = double.IsNaN(stat.Phase2X) ? 0 : Math.Round(stat.Phase2X, 1);

                // A channel is left out only when both Mean and RMS are NaN. If either one is
                // valid, the channel is sent with its other NaN fields as 0.
                if (!double.IsNaN(stat.Mean) || !double.IsNaN(stat.RMS))
                {
                    channels[kvp.Key] = new
                    {
                        mean,
                        rms,
                        min,
                        max,
                        peakToPeak = p2p,
                        amplitude1X = a1x,
                        phase1X = p1x,
                        amplitude2X = a2x,
                        phase2X = p2x
                    };
                }
            }

            // The timestamp is the UTC time when the payload is built, not the time the snapshot
            // was taken.
            return new
            {
                siteId = _siteId,
                timestamp = DateTime.UtcNow,
                channels
            };
        }

        public void Dispose()
        {
            // A second call returns at once. The flag also makes OnSnapshot ignore events that
            // arrive after disposal.
            if (_isDisposed) return;
            _isDisposed = true;
            if (_broadcaster != null)
                _broadcaster.SignalSnapshotReady -= OnSnapshot;
            if (_unifiedCache != null)
                _unifiedCache.ApplicationChanged -= OnApplicationConfigChanged;
            _http?.Dispose();
        }
    }
}
