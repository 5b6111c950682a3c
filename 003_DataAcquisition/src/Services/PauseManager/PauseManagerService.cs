/*
 * Keeps one shared pause state for every registered chart view model. PauseAll suspends all charts
 * on the first request and stacks later requests on top of it. ResumeAll unwinds that stack one
 * request at a time. Only when the count reaches zero does it stop the auto-resume timer, resume
 * the charts and re-select the workspace panel. Pause and registration changes are made under one
 * lock, and every event is raised while that lock is held. Charts that register during a pause are
 * suspended at once. An optional one-shot timer calls ResumeAll for the current owner after the
 * configured number of seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DataAcquisition.Helpers;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Services.PauseManager
{
    /// <summary>
    /// Args étendus pour les pauses imbriquées
    /// </summary>
    public class NestedPauseEventArgs : EventArgs
    {
        /// <summary>
        /// In added-events NestedLevel is the request count after the push; in removed-events it is
        /// the count before the pop. ParentOwner is always the owner of the outermost pause.
        /// </summary>
        public string Owner { get; }
        public string Reason { get; }
        public DateTime StartTime { get; }
        public int NestedLevel { get; }
        public string ParentOwner { get; }

        public NestedPauseEventArgs(string owner, string reason, DateTime startTime,
                                  int nestedLevel, string parentOwner)
        {
            Owner = owner;
            Reason = reason;
            StartTime = startTime;
            NestedLevel = nestedLevel;
            ParentOwner = parentOwner;
        }
    }

    /// <summary>
    /// Service centralisé de gestion des pauses pour tous les charts
    /// 
    /// PRINCIPES :
    /// ✅ UNE pause globale pour TOUS les charts
    /// ✅ Partagé entre MainPanel, Histories, OverlayPanel
    /// ✅ Thread-safe avec monitoring détaillé
    /// ✅ Compteur de requêtes pour gérer les pauses imbriquées
    /// </summary>
    public class PauseManagerService : IPauseManagerService, IPauseManagerEvents, IPauseManagerConfig
    {
        // Singleton pour accès global (optionnel)
        private static readonly Lazy<PauseManagerService> _instance =
            new Lazy<PauseManagerService>(() => new PauseManagerService());

        /// <summary>
        /// Lazy&lt;T&gt; with default settings creates the instance once, even under concurrent
        /// first access. The constructor is public, though, so separate instances with their own
        /// state can still exist.
        /// </summary>
        public static PauseManagerService Instance => _instance.Value;

        // État global
        private bool _isGlobalPaused = false;
        private string _currentPauseOwner = null;
        /// <summary>
        /// Equals the number of PauseAll calls not yet matched by ResumeAll. It is 1 for a single
        /// pause and 0 when not paused. It moves in step with _pauseStack.Count.
        /// </summary>
        private int _pauseRequestCount = 0; // Support pauses imbriquées
        private DateTime _pauseStartTime = DateTime.MinValue;
        private bool disposed;

        // Options (optionnelles)
        private bool _enableDetailedLogging = true;
        /// <summary>
        /// Zero or negative disables auto-resume. A positive value is the delay in seconds before
        /// one automatic ResumeAll call.
        /// </summary>
        private int _autoResumeTimeoutSeconds = 0; // 0 = pas de timeout auto
        private bool _autoRestoreWorkspaceState = true;

        // Verrou pour thread-safety
        private readonly object _lock = new object();

        // Charts enregistrés
        private readonly HashSet<BaseChartViewModel> _registeredCharts =
            new HashSet<BaseChartViewModel>();

        private readonly Dictionary<BaseChartViewModel, DateTime> _chartRegistrationTime =
            new Dictionary<BaseChartViewModel, DateTime>();

        // Historique des pauses
        private readonly Stack<PauseRequest> _pauseStack = new Stack<PauseRequest>();

        // Timer pour timeout auto
        private Timer _autoResumeTimer;

        // Workspace (optionnel, pour actions bonus)
        private ViewModels.Workspace.WorkspaceViewModel _workspace;

        // ========== ÉVÉNEMENTS (Implémentation des interfaces) ==========
        public event EventHandler<PauseEventArgs> PauseStarted;
        public event EventHandler<ResumeEventArgs> PauseEnded;
        public event EventHandler<ChartRegistrationEventArgs> ChartRegistered;
        public event EventHandler<ChartRegistrationEventArgs> ChartUnregistered;
        public event EventHandler<NestedPauseEventArgs> NestedPauseAdded;
        public event EventHandler<NestedPauseEventArgs> NestedPauseRemoved;

        // Méthodes protected pour déclencher les événements
        protected virtual void OnPauseStarted(PauseEventArgs e)
        {
            // Handlers run synchronously on the caller's thread. Because every raiser holds _lock,
            // handlers run with the lock held; Monitor reentrancy lets them call back into this
            // service on the same thread.
            PauseStarted?.Invoke(this, e);
        }

        protected virtual void OnPauseEnded(ResumeEventArgs e)
        {
            PauseEnded?.Invoke(this, e);
        }

        protected virtual void OnChartRegistered(ChartRegistrationEventArgs e)
        {
            ChartRegistered?.Invoke(this, e);
        }

        protected virtual void OnChartUnregistered(ChartRegistrationEventArgs e)
        {
            ChartUnregistered?.Invoke(this, e);
        }

        protected virtual void OnNestedPauseAdded(NestedPauseEventArgs e)
        {
            NestedPauseAdded?.Invoke(this, e);
        }

        protected virtual void OnNestedPauseRemoved(NestedPauseEventArgs e)
        {
            NestedPauseRemoved?.Invoke(this, e);
        }

        // ========== PROPRIÉTÉS POUR IPauseManagerConfig ==========
        public bool EnableDetailedLogging
        {
            get => _enableDetailedLogging;
            set
            {
                _enableDetailedLogging = value;
                DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                    $"⚙️ EnableDetailedLogging changé à {value}");
            }
        }

        public int AutoResumeTimeoutSeconds
        {
            get => _autoResumeTimeoutSeconds;
            set
            {
                // Setting a positive value during a pause starts a timer only if none exists, so a
                // running countdown is not reset. Setting zero or less cancels any pending timer.
                // This setter does not take _lock.
                _autoResumeTimeoutSeconds = value;
                DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                    $"⚙️ AutoResumeTimeoutSeconds changé à {value}");

                // Redémarrer le timer si nécessaire
                if (value > 0 && _isGlobalPaused)
                {
                    StartAutoResumeTimer();
                }
                else if (value <= 0 && _autoResumeTimer != null)
                {
                    StopAutoResumeTimer();
                }
            }
        }

        public bool AutoRestoreWorkspaceState
        {
            get => _autoRestoreWorkspaceState;
            set
            {
                _autoRestoreWorkspaceState = value;
                DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                    $"⚙️ AutoRestoreWorkspaceState changé à {value}");
            }
        }

        // ========== PROPRIÉTÉS PUBLIQUES ==========
        public bool IsGlobalPaused => _isGlobalPaused;
        public string CurrentPauseOwner => _currentPauseOwner;
        /// <summary>
        /// Measured from the outermost pause's start, so nested pauses do not reset it.
        /// </summary>
        public TimeSpan PauseDuration =>
            _isGlobalPaused ? DateTime.Now - _pauseStartTime : TimeSpan.Zero;

        public int RegisteredChartsCount => _registeredCharts.Count;

        // ========== CONSTRUCTEUR ==========
        public PauseManagerService()
        {
            DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                "🏗️ Service centralisé initialisé");
        }

        // ========== INITIALISATION ==========
        public void Initialize(object workspace)
        {
            // A null argument throws ArgumentNullException, and any other non-WorkspaceViewModel
            // throws ArgumentException. A valid workspace replaces any earlier one.
            if (workspace == null)
            {
                throw new ArgumentNullException(nameof(workspace));
            }

            // Vérifier que c'est bien un WorkspaceViewModel
            if (workspace is ViewModels.Workspace.WorkspaceViewModel typedWorkspace)
            {
                lock (_lock)
                {
                    _workspace = typedWorkspace;
                    DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                        "🔗 Lié au WorkspaceViewModel");
                }
            }
            else
            {
                throw new ArgumentException("Le workspace doit être de type WorkspaceViewModel",
                    nameof(workspace));
            }
        }

        // Surcharge pour compatibilité avec le code existant
        public void Initialize(ViewModels.Workspace.WorkspaceViewModel workspace)
        {
            // The cast forces the object overload. Without it, overload resolution would pick this
            // method again and recurse without end.
            Initialize((object)workspace);
        }

        // ========== GESTION DES CHARTS ==========
        public void RegisterChart(BaseChartViewModel chart)
        {
            if (chart == null) return;

            lock (_lock)
            {
                // HashSet.Add returns false for a chart already registered. A duplicate
                // registration therefore changes nothing and raises no event.
                if (_registeredCharts.Add(chart))
                {
                    _chartRegistrationTime[chart] = DateTime.Now;

                    if (EnableDetailedLogging)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "PauseManagerService",
                            $"📝 Chart enregistré: {chart.Title} (Total: {_registeredCharts.Count})");
                    }

                    // Déclencher l'événement
                    OnChartRegistered(new ChartRegistrationEventArgs(chart,
                        _chartRegistrationTime[chart], _registeredCharts.Count));

                    // Si déjà en pause, suspendre immédiatement
                    if (_isGlobalPaused)
                    {
                        if (chart is ISuspendable suspendable)
                        {
                            // Suspend is called directly rather than through SuspendChart, so an
                            // exception here is not caught. It reaches the RegisterChart caller
                            // after the chart is already registered and the event raised.
                            suspendable.Suspend();
                            if (EnableDetailedLogging)
                            {
                                DebugHelper.Log(DebugLevel.Debug, "PauseManagerService",
                                    $"   💤 Nouveau chart automatiquement suspendu: {chart.Title}");
                            }
                        }
                    }
                }
            }
        }

        public void UnregisterChart(BaseChartViewModel chart)
        {
            if (chart == null) return;

            lock (_lock)
            {
                if (_registeredCharts.Remove(chart))
                {
                    // Falls back to DateTime.MinValue when no time is recorded, although
                    // RegisterChart always records one together with the set entry.
                    DateTime registrationTime = _chartRegistrationTime.ContainsKey(chart)
                        ? _chartRegistrationTime[chart]
                        : DateTime.MinValue;

                    _chartRegistrationTime.Remove(chart);

                    if (EnableDetailedLogging)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "PauseManagerService",
                            $"🗑️ Chart désenregistré: {chart.Title} (Restant: {_registeredCharts.Count})");
                    }

                    // The event carries the remaining count after removal. A chart unregistered
                    // during a pause is not resumed here.
                    OnChartUnregistered(new ChartRegistrationEventArgs(chart,
                        registrationTime, _registeredCharts.Count));
                }
            }
        }

        // ========== GESTION DES PAUSES ==========
        public void PauseAll(string owner, string reason = null)
        {
            lock (_lock)
            {
                // Si déjà en pause, incrémenter le compteur
                if (_isGlobalPaused)
                {
                    // Example: A pauses (count 1, stack [A]), then B pauses (count 2, stack [A,
                    // B]). The owner stays A, charts are not suspended again, PauseStarted is not
                    // raised and the timer is not restarted.
                    _pauseRequestCount++;
                    PauseRequest nestedRequest = new PauseRequest(owner, reason, DateTime.Now);
                    _pauseStack.Push(nestedRequest);

                    if (EnableDetailedLogging)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "PauseManagerService",
                            $"⏸️ Pause imbriquée #{_pauseRequestCount} par {owner} (déjà en pause par {_currentPauseOwner})");
                    }

                    OnNestedPauseAdded(new NestedPauseEventArgs(owner, reason, nestedRequest.StartTime, _pauseRequestCount, _currentPauseOwner));
                    return;
                }

                // Première pause
                _isGlobalPaused = true;
                _currentPauseOwner = owner;
                _pauseRequestCount = 1;
                _pauseStartTime = DateTime.Now;
                // Clearing first guarantees the outermost request is the bottom entry, even if
                // stale entries remained.
                _pauseStack.Clear();
                _pauseStack.Push(new PauseRequest(owner, reason, _pauseStartTime));

                DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                    $"⏸️ PAUSE TOTALE - Owner: {owner}, Raison: {reason ?? "Non spécifiée"}, " +
                    $"Charts: {_registeredCharts.Count}");

                // Déclencher l'événement
                OnPauseStarted(new PauseEventArgs(owner, reason, _pauseStartTime, _registeredCharts.Count));

                // PauseStarted handlers run before any chart is suspended.
                SuspendAllCharts();

                // Démarrer le timer auto-resume si configuré
                if (_autoResumeTimeoutSeconds > 0)
                {
                    StartAutoResumeTimer();
                }
            }
        }

        public void ResumeAll(string owner)
        {
            lock (_lock)
            {
                // Without an active pause the call only logs a warning; no state changes and no
                // event is raised.
                if (!_isGlobalPaused)
                {
                    DebugHelper.Log(DebugLevel.Warning, "PauseManagerService",
                        "⚠️ ResumeAll appelé alors qu'aucune pause active");
                    return;
                }

                // Vérifier que c'est bien le même propriétaire
                if (_currentPauseOwner != owner)
                {
                    DebugHelper.Log(DebugLevel.Error, "PauseManagerService",
                        $"❌ ResumeAll par {owner} mais la pause appartient à {_currentPauseOwner}");
                    return;
                }

                // Continuing the A/B example: A's first ResumeAll brings the count to 1 and pops
                // B's request, raising NestedPauseRemoved with owner B and level 2. A's second
                // call reaches the full resume below.
                _pauseRequestCount--;

                // Si encore des pauses imbriquées, ne pas reprendre
                if (_pauseRequestCount > 0)
                {
                    PauseRequest poppedRequest = _pauseStack.Pop();

                    if (EnableDetailedLogging)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "PauseManagerService",
                            $"⏸️ Pause imbriquée #{_pauseRequestCount + 1} terminée, reste {_pauseRequestCount} pause(s)");
                    }

                    OnNestedPauseRemoved(new NestedPauseEventArgs(poppedRequest.Owner, poppedRequest.Reason,
                        poppedRequest.StartTime, _pauseRequestCount + 1, _currentPauseOwner));

                    return;
                }

                // Dernière pause, reprendre tout
                TimeSpan pauseDuration = DateTime.Now - _pauseStartTime;
                // This is the outermost request; its Reason is the one reported in the log and in
                // ResumeEventArgs.
                PauseRequest lastRequest = _pauseStack.Pop();

                // State is cleared first. Then the timer is stopped, charts are resumed and the
                // panel re-selected, and PauseEnded is raised last, so its handlers see resumed
                // charts.
                _isGlobalPaused = false;
                _currentPauseOwner = null;
                _pauseRequestCount = 0;

                DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                    $"▶️ REPRISE TOTALE - Owner: {owner}, Durée: {pauseDuration.TotalSeconds:F1}s, " +
                    $"Raison: {lastRequest.Reason ?? "Non spécifiée"}");

                // Arrêter le timer
                StopAutoResumeTimer();

                // Reprendre tous les charts
                ResumeAllCharts();

                // Restaurer l'état du workspace
                if (AutoRestoreWorkspaceState)
                {
                    RestoreWorkspaceState();
                }

                // Déclencher l'événement
                OnPauseEnded(new ResumeEventArgs(owner, pauseDuration, lastRequest.Reason, _registeredCharts.Count));
            }
        }

        /// <summary>
        /// The chart argument is not consulted; the result depends only on the global pause flag.
        /// </summary>
        public bool ShouldBeSuspended(BaseChartViewModel chart)
        {
            lock (_lock)
            {
                // Vérifier pause globale
                if (!_isGlobalPaused) return false;

                // Toujours suspendre pendant une pause globale
                return true;
            }
        }

        // ========== GESTION DES CHARTS INDIVIDUELS ==========
        public void SuspendChart(BaseChartViewModel chart)
        {
            // Charts that do not implement ISuspendable are skipped silently. Exceptions from
            // Suspend are logged and swallowed, so one failing chart does not stop
            // SuspendAllCharts. This public method does not take _lock.
            if (chart == null) return;

            try
            {
                if (chart is ISuspendable suspendable)
                {
                    suspendable.Suspend();

                    if (EnableDetailedLogging)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "PauseManagerService",
                            $"   💤 Suspendu: {chart.Title}");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("PauseManagerService", ex,
                    $"Erreur suspension {chart.Title}");
            }
        }

        /// <summary>
        /// Mirrors SuspendChart: non-suspendable charts are skipped, and Resume exceptions are
        /// logged and swallowed without taking _lock.
        /// </summary>
        public void ResumeChart(BaseChartViewModel chart)
        {
            if (chart == null) return;

            try
            {
                if (chart is ISuspendable suspendable)
                {
                    suspendable.Resume();

                    if (EnableDetailedLogging)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "PauseManagerService",
                            $"   ▶️ Repris: {chart.Title}");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("PauseManagerService", ex,
                    $"Erreur reprise {chart.Title}");
            }
        }

        // ========== MÉTHODES PRIVÉES ==========
        private void SuspendAllCharts()
        {
            int suspendedCount = 0;
            var charts = _registeredCharts.ToList(); // Copie pour éviter l'énumération modifiée

            foreach (var chart in charts)
            {
                SuspendChart(chart);
                // The counter rises for every chart visited, including non-suspendable or failing
                // ones. The logged figure therefore always equals the total.
                suspendedCount++;
            }

            DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                $"✅ {suspendedCount}/{charts.Count} charts suspendus");
        }

        private void ResumeAllCharts()
        {
            int resumedCount = 0;
            // The snapshot and the count follow the same rules as SuspendAllCharts.
            var charts = _registeredCharts.ToList();

            foreach (var chart in charts)
            {
                ResumeChart(chart);
                resumedCount++;
            }

            DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                $"✅ {resumedCount}/{charts.Count} charts repris");
        }

        private void RestoreWorkspaceState()
        {
            // Does nothing until Initialize has stored a workspace.
            if (_workspace == null) return;

            try
            {
                // Force l'UI à se rafraîchir pour restaurer l'état visuel
                if (_workspace.SelectedPanel != null)
                {
                    var panel = _workspace.SelectedPanel;
                    // Assigning null and then the same panel means the setter sees two real
                    // changes instead of one assignment of an unchanged value. The step is skipped
                    // when no panel is selected.
                    _workspace.SelectedPanel = null;
                    _workspace.SelectedPanel = panel;
                }

                DebugHelper.Log(DebugLevel.Debug, "PauseManagerService",
                    "✅ État workspace restauré");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("PauseManagerService", ex,
                    "Erreur restauration workspace");
            }
        }

        private void StartAutoResumeTimer()
        {
            if (_autoResumeTimer == null && _autoResumeTimeoutSeconds > 0)
            {
                // One-shot timer: the due time is the configured seconds and the period is
                // infinite, so the callback fires once on a thread-pool thread.
                _autoResumeTimer = new Timer(AutoResumeCallback, null,
                    TimeSpan.FromSeconds(_autoResumeTimeoutSeconds),
                    Timeout.InfiniteTimeSpan);

                DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                    $"⏲️ Timer de reprise automatique démarré ({_autoResumeTimeoutSeconds}s)");
            }
        }

        private void StopAutoResumeTimer()
        {
            if (_autoResumeTimer != null)
            {
                _autoResumeTimer.Dispose();
                // Nulling the field lets the next StartAutoResumeTimer create a fresh timer.
                _autoResumeTimer = null;

                DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                    "⏲️ Timer de reprise automatique arrêté");
            }
        }

        private void AutoResumeCallback(object state)
        {
            // Runs on a thread-pool thread. It takes _lock, and ResumeAll takes it again, which
            // Monitor allows on the same thread. The paused flag is rechecked because a manual
            // resume may already have happened. One call removes only one request, so with nested
            // requests outstanding the pause stays active.
            lock (_lock)
            {
                if (_isGlobalPaused)
                {
                    DebugHelper.Log(DebugLevel.Warning, "PauseManagerService",
                        $"⚠️ Reprise automatique après {_autoResumeTimeoutSeconds}s (owner: {_currentPauseOwner})");

                    ResumeAll(_currentPauseOwner);
                }
            }
        }

        // ========== DIAGNOSTIC ==========
        /// <summary>
        /// Obtenir la liste des charts enregistrés
        /// </summary>
        public List<string> GetRegisteredChartsList()
        {
            lock (_lock)
            {
                // A new list is built inside the lock, so the caller can keep it after the lock is
                // released.
                return _registeredCharts.Select(c => c.Title).ToList();
            }
        }

        /// <summary>
        /// Vider tous les enregistrements (pour reset)
        /// </summary>
        public void ClearAllRegistrations()
        {
            // Charts are resumed directly. No PauseEnded, NestedPauseRemoved or ChartUnregistered
            // events are raised, and the workspace panel is not re-selected.
            lock (_lock)
            {
                // Reprendre si en pause
                if (_isGlobalPaused)
                {
                    ResumeAllCharts();
                }

                _registeredCharts.Clear();
                _chartRegistrationTime.Clear();
                _pauseStack.Clear();
                _isGlobalPaused = false;
                _currentPauseOwner = null;
                _pauseRequestCount = 0;

                StopAutoResumeTimer();

                DebugHelper.Log(DebugLevel.Info, "PauseManagerService",
                    "🧹 Tous les enregistrements vidés");
            }
        }

        /// <summary>
        /// Obtenir les statistiques détaillées
        /// </summary>
        public PauseManagerStats GetStats()
        {
            lock (_lock)
            {
                return new PauseManagerStats
                {
                    IsGlobalPaused = _isGlobalPaused,
                    CurrentPauseOwner = _currentPauseOwner,
                    PauseDuration = PauseDuration,
                    RegisteredChartsCount = _registeredCharts.Count,
                    NestedPauseCount = _pauseRequestCount > 0 ? _pauseRequestCount - 1 : 0,
                    TotalPauseRequests = _pauseStack.Count,
                    AutoResumeTimeoutSeconds = _autoResumeTimeoutSeconds,
                    AutoRestoreWorkspaceState = _autoRestoreWorkspaceState
                };
            }
        }

        // ========== DISPOSE ==========
        public void Dispose()
        {
            // ClearAllRegistrations also stops the timer, so its second stop finds nothing. The
            // flag makes repeated Dispose calls no-ops.
            if (!disposed)
            {
                StopAutoResumeTimer();
                ClearAllRegistrations();
                disposed = true;
            }
        }

        // Requête de pause interne
        private class PauseRequest
        {
            /// <summary>
            /// Immutable record of one PauseAll call; its start time feeds the nested-pause events.
            /// </summary>
            public string Owner { get; }
            public string Reason { get; }
            public DateTime StartTime { get; }

            public PauseRequest(string owner, string reason, DateTime startTime)
            {
                Owner = owner;
                Reason = reason;
                StartTime = startTime;
            }
        }
    }

    /// <summary>
    /// Statistiques du gestionnaire de pauses
    /// </summary>
    public class PauseManagerStats
    {
        /// <summary>
        /// A snapshot built under the lock, which does not change when the service state changes
        /// afterwards.
        /// </summary>
        public bool IsGlobalPaused { get; set; }
        public string CurrentPauseOwner { get; set; }
        public TimeSpan PauseDuration { get; set; }
        public int RegisteredChartsCount { get; set; }
        public int NestedPauseCount { get; set; }
        public int TotalPauseRequests { get; set; }
        public int AutoResumeTimeoutSeconds { get; set; }
        public bool AutoRestoreWorkspaceState { get; set; }
    }
}
