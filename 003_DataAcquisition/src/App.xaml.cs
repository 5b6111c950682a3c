using ChartDirector;
using DataAcquisition.Helpers;
using DataAcquisition.Infrastructure;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Processing.Core;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Database;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Errors;
using DataAcquisition.Services.Factories;
using DataAcquisition.Services.Handling;
using DataAcquisition.Services.Licensing;
using DataAcquisition.Services.Localization;
using DataAcquisition.Services.Memory;
using DataAcquisition.Services.NI;
using DataAcquisition.Services.Navigation;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.Performance;
using DataAcquisition.Services.PowerManagement;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.Services.Rendering;
using DataAcquisition.Services.Processing;
using DataAcquisition.Services.Recording;
using DataAcquisition.Services.Themes;
using DataAcquisition.Services.Titling;
using DataAcquisition.Services.Update;
using DataAcquisition.Services.WindowManagement;
using DataAcquisition.ViewModels;
using DataAcquisition.ViewModels.Charts;
using DataAcquisition.ViewModels.Charts.Settings;
using DataAcquisition.ViewModels.Configurations;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Views;
using DataAcquisition.Views.Configurations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using sconfig = DataAcquisition.Services.Configuration;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition;

/// <summary>
/// Application WPF principale.
/// Point d'entrée avec DI container, Singleton UnifiedCache, et gestion d'exceptions PREMIUM.
/// 
/// OPTIMIZATIONS (v0.2.2):
/// - ProcessPriorityClass.AboveNormal pour réactivité temps réel
/// - ThreadPool min threads optimisés pour parallélisme
/// - GC en mode SustainedLowLatency pour éviter pauses pendant acquisition
/// - Pré-JIT du code critique au démarrage
/// </summary>
public partial class App : Application
{
    #region === INIT ===

    private IHost _host;
    private INavigationService _navigationService;
    private WindowManager _windowManager;
    private IDialogService _dialogService;
    private bool _isShuttingDown = false;
    private readonly SemaphoreSlim _shutdownLock = new(1, 1);
    private static Mutex? _appMutex; // Mutex pour garantir une seule instance
    private static bool _isFirstInstance = false;

    private static readonly object _warningsLock = new object();
    private static List<string> _pendingProjectWarnings = new List<string>();
    private static bool _shouldSkipPanelRestore = false;
    private static bool _projectHadLoadIssues = false;
    private static string? _pendingDefaultProjectSwitch = null;
    
    /// <summary>
    /// Service provider public pour accès depuis les fenêtres et contrôles
    /// </summary>
    public IServiceProvider? Services => _host?.Services;

    private static void ConfigureOptimizations()
    {
        try
        {
            ConfigureThreadPool();
            ConfigureGarbageCollector();
            ConfigureProcessPriority();
            PreJitCriticalPaths();
            DebugHelper.Log(DebugLevel.Info, "App", "✅ Optimisations runtime appliquées");
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur configuration optimisations");
        }
    }

    private static void ConfigureThreadPool()
    {
        int processorCount = Environment.ProcessorCount;
        // Four threads is the floor. For example, a two-core machine gets four worker and four IO
        // threads, while a sixteen-core machine gets sixteen of each.
        int minWorkerThreads = Math.Max(processorCount, 4);
        int minIOThreads = Math.Max(processorCount, 4);

        // Raising the minimum lets the pool start threads without its usual delay during bursts.
        // SetMinThreads fails and returns false if the values exceed the maximums.
        ThreadPool.SetMinThreads(minWorkerThreads, minIOThreads);
        
        // Vérifier les valeurs configurées
        ThreadPool.GetMinThreads(out int workerMin, out int ioMin);
        ThreadPool.GetMaxThreads(out int workerMax, out int ioMax);
        
        DebugHelper.Log(DebugLevel.Info, "App", 
            $"✅ ThreadPool: Workers={workerMin}-{workerMax}, IO={ioMin}-{ioMax}");
    }

    private static void ConfigureGarbageCollector()
    {
        // Mode LowLatency pour éviter pauses pendant l'acquisition temps réel
        System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.SustainedLowLatency;
        
        // Pour grandes quantités de données, configurer LOH
        System.Runtime.GCSettings.LargeObjectHeapCompactionMode = 
            System.Runtime.GCLargeObjectHeapCompactionMode.CompactOnce;
        
        DebugHelper.Log(DebugLevel.Info, "App", 
            $"✅ GC Mode: {System.Runtime.GCSettings.LatencyMode}, IsServerGC: {System.Runtime.GCSettings.IsServerGC}");
    }

    private static void ConfigureProcessPriority()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            // Setting the priority can be refused by the OS. That failure is logged, and the
            // process continues at its current priority.
            process.PriorityClass = ProcessPriorityClass.AboveNormal; // Meilleur pour UI
            DebugHelper.Log(DebugLevel.Info, "App", $"✅ Priorité processus: High");
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Impossible de définir priorité processus");
        }
    }

    private static void PreJitCriticalPaths()
    {
        try
        {
            var sw = Stopwatch.StartNew();
            int prepared = 0;

            // Pré-JIT des méthodes critiques - utilisation de reflection
            prepared += PreJitMethodSafe<DataAcquisitionService>(
                "AcquisitionLoopAsync", 
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            
            prepared += PreJitMethodSafe<Processing.SignalProcessingPipeline>(
                "Process", 
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);

            sw.Stop();
            DebugHelper.Log(DebugLevel.Info, "App", 
                $"✅ Pré-JIT terminé: {prepared} méthodes en {sw.ElapsedMilliseconds}ms");
        }
        catch (Exception ex)
        {
            DebugHelper.Log(DebugLevel.Warning, "App", $"⚠️ Pré-JIT partiel: {ex.Message}");
        }
    }

    private static int PreJitMethodSafe<T>(string methodName, System.Reflection.BindingFlags flags)
    {
        try
        {
            var method = typeof(T).GetMethod(methodName, flags);
            // Generic methods are skipped because PrepareMethod needs concrete type arguments.
            // Because BindingFlags.NonPublic is set, a private method can still be found.
            if (method != null && !method.IsGenericMethod)
            {
                // PrepareMethod JIT-compiles the method now, so the first acquisition loop does
                // not pay that compilation cost.
                System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(method.MethodHandle);
                DebugHelper.Log(DebugLevel.Debug, "App", $"   ✅ JIT: {typeof(T).Name}.{methodName}");
                return 1;
            }
            else
            {
                DebugHelper.Log(DebugLevel.Warning, "App", $"   ⚠️ Méthode non trouvée: {typeof(T).Name}.{methodName}");
            }
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, $"Erreur JIT {typeof(T).Name}.{methodName}");
        }
        // The return value counts methods prepared, so the total logged by PreJitCriticalPaths is
        // between 0 and 2.
        return 0;
    }

    /// <summary>
    /// Service de licence (static accessor pour faciliter accès depuis les ViewModels)
    /// </summary>
    public static ILicenseService? LicenseService { get; private set; }
    
    /// <summary>
    /// Service de dialogue (static accessor)
    /// </summary>
    public static IDialogService? StaticDialogService { get; private set; }
    
    /// <summary>
    /// LicenseGuard global pour vérification des fonctionnalités
    /// </summary>
    public static LicenseGuard? LicenseGuard { get; private set; }

    #endregion

    #region === ON-STARTUP ===

    protected override async void OnStartup(StartupEventArgs e)
    {
        // ✅ ========== SINGLE INSTANCE CHECK ==========
        _appMutex = new Mutex(true, "Global\\DataAcquisition_Singleton_Mutex", out bool createdNew);
        if (!createdNew)
        {
            // Une autre instance existe déjà
            _appMutex = null;
            // Shutdown ends the process without a window or a message, leaving the first instance
            // untouched.
            Shutdown();
            return;
        }
        _isFirstInstance = true;
        // ✅ ========== FIN SINGLE INSTANCE CHECK ==========

        base.OnStartup(e);

        ThemeManager.Instance.PreloadThemes();
        // The update check is started without being awaited so it cannot delay startup. Its result
        // reaches the rest of the app only through GetStartupUpdateInfo, which returns null until
        // the check completes.
        _ = CheckForUpdatesAtStartupAsync();

        DebugHelper.Log(DebugLevel.Info, "App", "🚀 ═══════════════════════════════════════════════════════");
        DebugHelper.Log(DebugLevel.Info, "App", "🚀 ═══ DÉMARRAGE APPLICATION (UNIFIED CACHE) ═══");
        DebugHelper.Log(DebugLevel.Info, "App", "🚀 ═══════════════════════════════════════════════════════");

        Chart.setLicenseCode("YOUR-CHARTDIRECTOR-LICENSE-CODE");
        
        // ✅ CRITIQUE: Enregistrer les handlers d'exceptions EN PREMIER
        RegisterGlobalExceptionHandlers();

        // 0️⃣ Configurer optimisations runtime (AVANT tout!)
        ConfigureOptimizations();

        // 1️⃣ Initialiser DebugHelper avec configuration par défaut (avant AppSettings)
        InitializeLogging();

        // 2️⃣ Construire le host
        _host = ConfigureHost();
        DebugHelper.Log(DebugLevel.Info, "App", "✅ Host construit");

        // 3️⃣ Créer le service de dialogue pour les erreurs
        _dialogService = _host.Services.GetRequiredService<IDialogService>();

        // Tables de connexion, avant que la fenêtre de login lise l'utilisateur mémorisé
        _host.Services.GetRequiredService<IDatabaseHelper>().InitializeDatabase();

        // 4️⃣ Initialiser les services de licence
        InitializeLicenseServices();

        // 5️⃣ Initialiser UnifiedCache et charger toutes les données
        try
        {
            await InitializeApplicationAsync();
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "ERREUR CRITIQUE LORS DE L'INITIALISATION");
            ShowFatalError($"L'application ne peut pas démarrer: {ex.Message}");
            Shutdown(1);
            return;
        }

        // Services que MainWindowViewModel retrouve dans les ressources de l'application
        Resources["DataAcquisitionService"] = _host.Services.GetRequiredService<IDataAcquisitionService>();
        Resources["IProjectManagerService"] = _host.Services.GetRequiredService<IProjectManagerService>();
        Resources["WorkspaceViewModel"] = _host.Services.GetRequiredService<WorkspaceViewModel>();
        Resources["IUnifiedCacheService"] = _host.Services.GetRequiredService<IUnifiedCacheService>();

        // 6️⃣ ✅ VÉRIFIER QUE LES SERVICES CRITIQUES SONT PRÊTS
        if (!ValidateCriticalServices())
        {
            ShowFatalError("Services critiques manquants. L'application ne peut pas démarrer.");
            Shutdown(1);
            return;
        }

        // 7️⃣ Démarrer la première fenêtre via navigation
        try
        {
            StartApplicationWithNavigation();
            DebugHelper.Log(DebugLevel.Info, "App", "✅ ═══════════════════════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Info, "App", "✅ ═══ APPLICATION DÉMARRÉE AVEC SUCCÈS ═══");
            DebugHelper.Log(DebugLevel.Info, "App", "✅ ═══════════════════════════════════════════════════════");
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "ERREUR CRITIQUE LORS DE L'INITIALISATION");
            // The fallback path calls StartApplicationWithNavigation a second time with the same
            // services. A second failure ends the app with exit code 1.
            ShowNonFatalError($"Erreur lors du démarrage: {ex.Message}", "L'application va tenter de démarrer en mode de secours.");
            
            try
            {
                StartApplicationWithNavigation();
            }
            catch (Exception ex2)
            {
                DebugHelper.LogException("App", ex2, "ÉCHEC DU MODE DE SECOURS");
                ShowFatalError($"L'application ne peut pas démarrer. Veuillez contacter le support technique.");
                Shutdown(1);
            }
        }
    }

    private async Task CheckForUpdatesAtStartupAsync()
    {
        try
        {
            var updateService = new UpdateService();
            var info = await updateService.GetLatestVersionAsync("http://update-server.example");

            // new Version throws FormatException when either string is not in dotted numeric form.
            // The catch below turns that into "no update".
            var currentVersion = new Version(AppInfo.Version);
            var serverVersion = new Version(info.Version);

            // Only a strictly newer server version is kept. For example, 1.2.10 is newer than
            // 1.2.9 because each part is compared as a number, not as text.
            if (serverVersion > currentVersion)
            {
                _startupUpdateInfo = info;
                return;
            }

            _startupUpdateInfo = null;
        }
        catch
        {
            // Silencieux — ne pas bloquer le démarrage
            _startupUpdateInfo = null;
        }
    }

    private static UpdateInfo? _startupUpdateInfo = null;

    public static UpdateInfo? GetStartupUpdateInfo() => _startupUpdateInfo;

    private void InitializeLicenseServices()
    {
        DebugHelper.Log(DebugLevel.Info, "App", "🔑 Initialisation des services de licence...");
        
        try
        {
            // These static accessors stay null when resolution throws. Code reading
            // App.LicenseService or App.LicenseGuard must allow for null.
            LicenseService = _host.Services.GetRequiredService<ILicenseService>();
            StaticDialogService = _host.Services.GetRequiredService<IDialogService>();
            LicenseGuard = new LicenseGuard(LicenseService, StaticDialogService);
            
            // Charger la licence existante
            var validationResult = LicenseService.LoadAndValidateLicense();
            
            DebugHelper.Log(DebugLevel.Info, "App", $"📋 License Status: {validationResult.Status}");
            
            if (LicenseService.CurrentLicense != null)
            {
                DebugHelper.Log(DebugLevel.Info, "App", $"📋 Edition: {LicenseService.CurrentLicense.EditionName}");
            }
            
            DebugHelper.Log(DebugLevel.Info, "App", "✅ Services de licence initialisés");
        }
        catch (Exception ex)
        {
            // Licence failures are logged and startup continues, so the app can run without any
            // license loaded.
            DebugHelper.LogException("App", ex, "Erreur initialisation services licence (non bloquant)");
        }
    }

    #endregion

    #region === CONFIGURATION ===

    /// <summary>
    /// Initialise le logging au démarrage avec configuration par défaut.
    /// Sera reconfigurée plus tard quand les settings seront chargés.
    /// </summary>
    private void InitializeLogging()
    {
        try
        {
            // Chemin par défaut pour les logs
            string defaultLogPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DataAcquisition",
                "Logs");

            // Désactiver détaillé par défaut (sera rechargé depuis cache)
            DebugHelper.DisableDetailedLogging();
            
            // ✅ Initialiser le file logging avec chemin par défaut
            DebugHelper.InitializeFileLogging(defaultLogPath);

            DebugHelper.Log(DebugLevel.Info, "App", $"✅ Logging initialisé: {defaultLogPath}");
        }
        catch (Exception ex)
        {
            DebugHelper.Log(DebugLevel.Error, "App", $"❌ Erreur initialisation logging: {ex.Message}");
        }
    }

    /// <summary>
    /// Reconfigure le logging depuis les settings du cache.
    /// </summary>
    private void ReconfigureLoggingFromCache(AppSettings settings)
    {
        try
        {
            // With no Application section, the default path and level set by InitializeLogging
            // stay in effect.
            if (settings?.Application == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "App", "⚠️ Configuration application null - garde logging par défaut");
                return;
            }

            var appConfig = settings.Application;

            // Vérifier si le file logging est activé
            if (!appConfig.EnableFileLogging)
            {
                DebugHelper.ShutdownFileLogging();
                DebugHelper.Log(DebugLevel.Info, "App", "⛔ File logging DISABLED");
                return;
            }

            // Obtenir chemin
            string logPath = string.IsNullOrEmpty(appConfig.LogPath)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DataAcquisition", "Logs")
                : appConfig.LogPath;

            // Configurer détail level avec le chemin
            if (appConfig.EnableDetailedLogging)
            {
                // The detail level is set before the file logger is reopened, so the first lines
                // written to the new path already use it.
                DebugHelper.EnableDetailedLogging();
                DebugHelper.InitializeFileLogging(logPath);
                DebugHelper.Log(DebugLevel.Info, "App", $"✅ Detailed logging - Path: {logPath}");
            }
            else
            {
                DebugHelper.DisableDetailedLogging();
                DebugHelper.InitializeFileLogging(logPath);
                DebugHelper.Log(DebugLevel.Info, "App", $"✅ Normal logging - Path: {logPath}");
            }
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur reconfiguration logging");
        }
    }

    /// <summary>
    /// Configure le Generic Host avec tous les services.
    /// UnifiedCache comme SINGLETON pour éviter les fuites mémoire.
    /// </summary>
    private IHost ConfigureHost()
    {
        // CreateDefaultBuilder also registers configuration, logging and the default host
        // lifetime. Nothing here calls StartAsync, so hosted services would not be started.
        return Host.CreateDefaultBuilder()
            .ConfigureServices((context, services) =>
            {
                DebugHelper.Log(DebugLevel.Info, "App", "🔧 Configuration des services...");

                // =============================================
                // ✅ FONDATION - SERVICES CRITIQUES
                // =============================================
                services.AddSingleton<IDialogService, DialogService>();
                services.AddSingleton<IExceptionHandlerService, ExceptionHandlerService>();
                services.AddSingleton<ILocalizationService>(LocalizationService.Instance); // the instance LocalizeExtension binds to
                services.AddSingleton<IChartTitleService, ChartTitleService>();
                services.AddSingleton<IWindowLayoutService, WindowLayoutService>();
                services.AddSingleton<IPowerManagementService, PowerManagementService>();
                
                // ThemeManager enregistré explicitement (utilise Singleton Instance)
                services.AddSingleton(provider => ThemeManager.Instance);

                // =============================================
                // ✅ NI SERVICES - LAZY INITIALIZATION
                // =============================================
                // NI-DAQmx devices are NO LONGER auto-detected at startup.
                // Devices are scanned on-demand when:
                // - User opens Configuration → Select device
                // - Task is loaded from cache (requires specific device)
                // - User clicks Scan/Refresh
                
                services.AddSingleton<INIDeviceService, NIDeviceService>();  // ✅ Singleton for lazy init
                services.AddSingleton<IPauseManagerService, PauseManagerService>();
                services.AddSingleton<ILicenseService, LicenseService>();    // ✅ License Management
                services.AddSingleton<DataAcquisition.Core.Threading.HighPerformanceDispatcher>();  // ✅ Ultra-low latency dispatcher
                services.AddSingleton<MemoryManager>();   // ✅ Memory leak prevention
                
                // =============================================
                // ✅ PERFORMANCE MONITORING - OPTIMIZATION
                // =============================================
                
                services.AddSingleton<IPerformanceMonitor, PerformanceMonitor>();
                
                // =============================================
                // ✅ SIGNAL PROCESSING CACHE - RT OPTIMIZATION
                // =============================================
                
                // ✅ ProcessedSignalCache pour accès O(1) aux signaux traités
                services.AddSingleton<IProcessedSignalCache, ProcessedSignalCache>();
                
                // SignalProcessorFactory (Singleton for shared instances)
                services.AddSingleton<SignalProcessorFactory>();
                
                // ✅ SignalBroadcaster (Singleton) - bridges processing thread → all subscribers
                services.AddSingleton<DataAcquisition.Processing.Broadcasting.SignalBroadcaster>(sp =>
                {
                    // This cast ties the broadcaster to the concrete DataAcquisitionService,
                    // because GetSignalBuffers is reached only through that type. Any other
                    // IDataAcquisitionService implementation makes resolution throw.
                    var acq = sp.GetRequiredService<IDataAcquisitionService>() as DataAcquisitionService
                              ?? throw new InvalidOperationException(
                                  "IDataAcquisitionService doit être implémenté par DataAcquisitionService");
                    var buffers = acq.GetSignalBuffers();
                    DebugHelper.Log(DebugLevel.Info, "App",
                        $"✅ SignalBroadcaster créé avec {buffers.Count} buffers");
                    // The buffers are captured once, when the broadcaster is first resolved.
                    // Buffers created later by the acquisition service are not passed in here.
                    return new DataAcquisition.Processing.Broadcasting.SignalBroadcaster(
                        buffers, 2000, null);
                });
                
                // Virtual channels (singleton for cache persistence)
                services.AddSingleton<VirtualSignalCalculator>();
                
                // ✅ ProcessingPipelineService - Version sécurisée avec DI
                services.AddSingleton<ProcessingPipelineService>(sp =>
                {
                    try
                    {
                        // Application.Current.Dispatcher belongs to the UI thread, so a pipeline
                        // built from a pool thread still marshals to the UI. Resolution throws
                        // when no Application exists.
                        var dispatcher = Application.Current?.Dispatcher;
                        if (dispatcher == null)
                        {
                            DebugHelper.Log(DebugLevel.Error, "App",
                                "❌ Dispatcher null lors de la création du ProcessingPipelineService");
                            throw new InvalidOperationException("Dispatcher is null");
                        }
                        
                        var pipeline = new ProcessingPipelineService(dispatcher);
                        
                        // ✅ SEULEMENT sauvegarder la référence - NE PAS démarrer le thread
                        try
                        {
                            // The pipeline is attached to the acquisition service when the
                            // pipeline is built. A failure here is logged, and the pipeline is
                            // still returned without that link.
                            var acq = sp.GetRequiredService<IDataAcquisitionService>() as DataAcquisitionService;
                            acq?.SetProcessingPipeline(pipeline);
                        }
                        catch (Exception ex)
                        {
                            // DataAcquisitionService n'est pas encore enregistré
                            DebugHelper.LogException("App", ex, "⚠️ Connexion pipeline→DataAcquisition différée");
                        }
                        // ⚠️ ProcessingPipelineService.Start() n'est PAS appelé ici
                        
                        DebugHelper.Log(DebugLevel.Info, "App", "✅ ProcessingPipelineService créé");
                        return pipeline;
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException("App", ex, "Erreur création ProcessingPipelineService");
                        throw;
                    }
                });
                
                // =============================================
                // ✅ NAVIGATION - SERVICES NON-DÉPENDANTS
                // =============================================
                services.AddSingleton<INavigationService, NavigationService>();
                services.AddSingleton<WindowManager>();
                services.AddSingleton<IDeferredErrorService, DeferredErrorService>();

                // =============================================
                // ✅ WINDOWS PREMIER - SINGLETON
                // =============================================
                services.AddSingleton<AppSelectionWindow>();
                services.AddSingleton<AppSelectionViewModel>();

                // =============================================
                // ✅ UTILITAIRES - SINGLETON
                // =============================================
                services.AddSingleton<IDatabaseHelper, DatabaseHelper>();
                services.AddSingleton<IAuthenticationService, AuthenticationService>();
                services.AddSingleton<LoginWindowViewModel>();

                // =============================================
                // ✅ SERVICES PRINCIPAUX - SINGLETON
                // =============================================
                services.AddSingleton<IDataAcquisitionService, DataAcquisitionService>();
                services.AddSingleton<IRecordingService, RecordingService>();
                
                // ⚠️ CACHE - UnifiedCache en SINGLETON (CRITICAL!)
                // Ne PAS utiliser transient/new - un seul cache pour toute l'app
                services.AddSingleton<IChannelCacheService, ChannelCacheService>();
                
                // ✅ Single source of truth for ALL session data
                services.AddSingleton<IUnifiedCacheService, UnifiedCacheService>();
                services.AddSingleton<ITaskCacheService, TaskCacheService>();
                services.AddSingleton<IChartSettingsCacheService, ChartSettingsCacheService>();
                
                services.AddSingleton<IProjectManagerService, ProjectManagerService>();
                services.AddSingleton<IChartViewModelFactory, ChartViewModelFactory>();
                services.AddSingleton<IStatisticsService, StatisticsService>();
                
                // =============================================
                // ✅ VIEWMODELS - SINGLETON
                // =============================================
                services.AddSingleton<WorkspaceViewModel>();
                services.AddSingleton<MainWindowViewModel>();

                // =============================================
                // ✅ VIEWMODELS - TRANSIENT (réutilisés dans le code mais créés au besoin)
                // =============================================
                services.AddTransient<TimeChartViewModel>();
                services.AddTransient<TimeHistoryChartViewModel>();  // ✅ History 2D Time chart
                services.AddTransient<TrendChartViewModel>();
                services.AddTransient<OrbitChartViewModel>();
                services.AddTransient<FFTChartViewModel>();
                services.AddTransient<TrendTableViewModel>();
                
                // Settings ViewModels
                services.AddTransient<TimeChartSettingsViewModel>();
                services.AddTransient<OrbitChartSettingsViewModel>();
                services.AddTransient<TrendChartSettingsViewModel>();
                services.AddTransient<FFTChartSettingsViewModel>();
                
                // Configuration ViewModels
                services.AddTransient<TaskAndSampleRateViewModel>();
                services.AddTransient<TriggerSetupViewModel>();
                services.AddTransient<PowerMeterSettingsViewModel>();
                services.AddTransient<PhaseAngleViewModel>();
                services.AddTransient<SMaxViewModel>();
                services.AddTransient<ApplicationSettingsViewModel>();
                services.AddTransient<ProjectSetupViewModel>();
                services.AddTransient<ConfigurationViewModel>();
                services.AddTransient<LoginRegisterWindowViewModel>();
                services.AddTransient<LicenseSettingsViewModel>();
                
                // Device Channel Manager
                services.AddTransient<DeviceChannelManagerViewModel>();
                services.AddTransient<Views.Configurations.DeviceChannelManager>();
                
                // License Guard
                services.AddTransient<LicenseGuard>();
                
                // Configuration Views
                services.AddTransient<ProjectSetup>();
                services.AddTransient<TaskAndSampleRate>();
                services.AddTransient<TriggerSetup>();
                services.AddTransient<PowerMeterSettings>();
                services.AddTransient<PhaseAngle>();
                services.AddTransient<SMax>();
                services.AddTransient<ApplicationSettings>();
                services.AddTransient<LicenseSettings>();
                
                // =============================================
                // ✅ WINDOWS (Views) - SINGLETON pour persister
                // =============================================
                services.AddSingleton<MainWindow>();
                services.AddTransient<LoginWindow>();
                services.AddTransient<LoginRegisterWindow>();
                services.AddTransient<LockScreenWindow>();
                services.AddTransient<ConfigurationView>();

                DebugHelper.Log(DebugLevel.Info, "App", "✅ Configuration DI terminée");
            })
            .Build();
    }

    #endregion

    #region === INITIALISATION ===

    /// <summary>
    /// Vérifie que tous les services critiques sont enregistrés et prêts
    /// </summary>
    private bool ValidateCriticalServices()
    {
        try
        {
            DebugHelper.Log(DebugLevel.Info, "App", "🔍 Validation services critiques...");

            // Each type is resolved here, not just checked for registration, so a constructor that
            // throws is caught below and counts as a failure.
            var criticalServices = new[]
            {
                typeof(IUnifiedCacheService),           // Cache unifié
                typeof(IDataAcquisitionService),        // Acquisition
                typeof(INavigationService),             // Navigation
                typeof(WindowManager)                   // Window Manager
            };

            foreach (var serviceType in criticalServices)
            {
                var service = _host.Services.GetService(serviceType);
                if (service == null)
                {
                    DebugHelper.Log(DebugLevel.Error, "App",
                        $"❌ Service critique manquant: {serviceType.Name}");
                    return false;
                }
                DebugHelper.Log(DebugLevel.Debug, "App", $"   ✅ {serviceType.Name}");
            }

            DebugHelper.Log(DebugLevel.Info, "App", "✅ Tous les services critiques sont OK");
            return true;
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur validation services");
            return false;
        }
    }

    /// <summary>
    /// Initialise l'application de manière asynchrone.
    /// Utilise UnifiedCache Singleton pour toutes les données.
    /// </summary>
    private async Task InitializeApplicationAsync()
    {
        DebugHelper.Log(DebugLevel.Info, "App", "🔄 Initialisation application...");

        // Activer le mode collection pour l'initialisation
        var deferredErrors = _host.Services.GetRequiredService<IDeferredErrorService>();
        deferredErrors.EnableCollectionMode();

        // ✅ 1. Initialiser UnifiedCache en premier (avec timeout)
        var unifiedCache = _host.Services.GetRequiredService<IUnifiedCacheService>();
        // After 10 seconds the cache load is cancelled and startup continues with whatever the
        // cache holds. Only OperationCanceledException is caught here; any other exception from
        // InitializeAsync propagates to OnStartup.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
        {
            try
            {
                await unifiedCache.InitializeAsync(cts.Token);
                DebugHelper.Log(DebugLevel.Info, "App", "✅ UnifiedCache initialisé");
            }
            catch (OperationCanceledException)
            {
                DebugHelper.Log(DebugLevel.Warning, "App", "⚠️ Timeout UnifiedCache - continuer avec cache vide");
            }
        }

        // ✅ 1.5 Initialize centralized layout constants with UnifiedCache
        Constants.ChartLayoutConstants.Initialize(unifiedCache);

        // Remote monitoring (DataBridge) follows the application settings from here on
        DataAcquisition.Services.Remote.DataBridge.Instance.Initialize(
            _host.Services.GetRequiredService<SignalBroadcaster>(), unifiedCache);

        // ✅ 2. Reconfigurer le logging depuis le cache chargé (AFTER cache init)
        try
        {
            var loggingSettings = unifiedCache.GetAppSettings();
            ReconfigureLoggingFromCache(loggingSettings);
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur reconfiguration logging");
        }

        // 3. Initialiser TaskCache
        var taskCache = _host.Services.GetRequiredService<ITaskCacheService>();
        // The task list has a five-second limit. On timeout or a driver error, startup goes on
        // without a task list.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        {
            try
            {
                await taskCache.RefreshAsync(cts.Token);
                DebugHelper.Log(DebugLevel.Info, "App", "✅ TaskCache rafraîchi");
            }
            catch (OperationCanceledException)
            {
                DebugHelper.Log(DebugLevel.Warning, "App", "⚠️ Timeout TaskCache - continuer sans tâches");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("App", ex, "Erreur TaskCache - continuer sans tâches");
            }
        }

        // ✅ 4. Initialiser ProjectManager (notification seulement)
        var projectManager = _host.Services.GetRequiredService<IProjectManagerService>();
        DebugHelper.Log(DebugLevel.Info, "App", "✅ ProjectManager prêt");

        // 5. Charger la configuration globale
        var appSettings = unifiedCache.GetAppSettings();
        LoadConfigurationFromCache(appSettings);

        // 6. Initialiser navigation
        InitializeNavigation();

        // ✅ 7. Restaurer le dernier projet (depuis cache si disponible)
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
        {
            try
            {
                await RestoreLastProjectFromCacheAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                DebugHelper.Log(DebugLevel.Warning, "App", "⚠️ Timeout restauration projet - continuer");
            }
            catch (Exception ex)
            {
                // ✅ CRITIQUE: Ne pas propager l'erreur - l'app doit démarrer même sans projet
                DebugHelper.LogException("App", ex, "⚠️ Erreur restauration projet - continuer sans projet");
            }
        }

        // ✅ 8. Pré-charger MainWindow en arrière-plan pour accélérer la navigation
        _ = PreloadMainWindowAsync();

        DebugHelper.Log(DebugLevel.Info, "App", "✅ Initialisation terminée");
    }

    /// <summary>
    /// Charge la configuration depuis le cache et applique les settings UI.
    /// </summary>
    private void LoadConfigurationFromCache(AppSettings settings)
    {
        try
        {
            DebugHelper.Log(DebugLevel.Info, "App", "🔄 Chargement configuration...");

            // ✅ Appliquer la configuration à l'interface
            if (settings != null && settings.Application != null)
            {
                // Langue - applique manually parce qu'on est dans le DI
                var localizationService = _host.Services.GetService<ILocalizationService>();
                if (localizationService != null && !string.IsNullOrEmpty(settings.Application.Language))
                {
                    localizationService.SetLanguage(settings.Application.Language);
                    DebugHelper.Log(DebugLevel.Info, "App", $"✅ Langue: {settings.Application.Language}");
                }

                // Thème
                string theme = !string.IsNullOrEmpty(settings.Application.Theme) 
                    ? settings.Application.Theme 
                    : settings.Display?.Theme;
                if (!string.IsNullOrEmpty(theme))
                {
                    ApplyTheme(theme);
                    DebugHelper.Log(DebugLevel.Info, "App", $"✅ Thème appliqué: {theme}");
                }
            }

            DebugHelper.Log(DebugLevel.Info, "App", "✅ Configuration chargée");
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur chargement configuration");
        }
    }

    /// <summary>
    /// Restaure le dernier projet depuis le cache.
    /// Valide la task configurée du projet et stocke les avertissements si elle a changé ou n'existe plus.
    /// </summary>
    private async Task RestoreLastProjectFromCacheAsync(CancellationToken ct)
    {
        try
        {
            DebugHelper.Log(DebugLevel.Info, "App", "🔄 Restauration projet...");

            // ⚠️ CRITIQUE: Obtenir le projet depuis UnifiedCache
            var unifiedCache = _host.Services.GetRequiredService<IUnifiedCacheService>();

            var currentProject = unifiedCache.GetCurrentProjectName();
            if (string.IsNullOrEmpty(currentProject))
            {
                DebugHelper.Log(DebugLevel.Info, "App", "📂 Aucun projet à restaurer");
                return;
            }

            DebugHelper.Log(DebugLevel.Info, "App", $"📂 Tentative de restauration du projet: {currentProject}");

            // ✅ ÉTAPE 1: Lire les settings du projet pour obtenir le task configuré
            string? configuredTask = null;
            List<string>? expectedChannels = null;
            
            try
            {
                var projectSettings = unifiedCache.GetProjectSettings(currentProject);
                // Without a SelectedTask there is nothing to validate, and the project is restored
                // as is.
                if (projectSettings?.TaskAndSampleRate != null && !string.IsNullOrEmpty(projectSettings.TaskAndSampleRate.SelectedTask))
                {
                    configuredTask = projectSettings.TaskAndSampleRate.SelectedTask;
                    expectedChannels = projectSettings.TaskAndSampleRate.ExpectedChannels;
                    
                    DebugHelper.Log(DebugLevel.Info, "App", 
                        $"📂 Task='{configuredTask}', ExpectedChannels={expectedChannels?.Count ?? 0}");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so that the caller's five-second timeout is reported as
                // a timeout and not as a read error.
                throw; // Re-throw pour être géré par le caller
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "App", 
                    $"⚠️ Erreur lecture settings projet: {ex.Message}");
            }

            // ✅ ÉTAPE 2: Valider le task
            if (string.IsNullOrEmpty(configuredTask))
            {
                DebugHelper.Log(DebugLevel.Info, "App", "ℹ️ Pas de task configurée — OK");
                return;
            }

            try
            {
                DebugHelper.Log(DebugLevel.Info, "App", $"🔍 Validation task '{configuredTask}'...");
                
                var niService = _host.Services.GetRequiredService<INIDeviceService>();
                // When ExpectedChannels is null, the project was never saved with a channel list.
                // How the validation treats that case is decided inside ValidateTaskChannels.
                var validationResult = niService.ValidateTaskChannels(configuredTask, expectedChannels);
                
                if (validationResult.IsValid)
                {
                    DebugHelper.Log(DebugLevel.Info, "App", 
                        $"✅ Task '{configuredTask}' validée — {validationResult.ActualChannels.Count} canaux OK");
                    return;
                }

                // The task exists but its channels differ from the saved list. The project stays
                // open, and StoreProjectLoadWarning sets the flags that clear panels and skip full
                // settings loading after login.
                if (validationResult.TaskExists)
                {
                    // ⚠️ TASK EXISTE MAIS CHANNELS CHANGÉS → NE PAS SWITCHER
                    // Garder le projet ouvert, afficher un warning
                    DebugHelper.Log(DebugLevel.Warning, "App", 
                        $"⚠️ Task '{configuredTask}' channels mismatch: {validationResult.Summary}");
                    
                    var warnings = new List<string>
                    {
                        $"The task '{configuredTask}' in project '{currentProject}' has been modified since the last session.",
                        "",
                        $"Channel changes detected: {validationResult.Summary}",
                    };
                    
                    if (validationResult.MissingChannels.Count > 0)
                    {
                        warnings.Add($"Missing channels: {string.Join(", ", validationResult.MissingChannels)}");
                    }
                    if (validationResult.NewChannels.Count > 0)
                    {
                        warnings.Add($"New channels found: {string.Join(", ", validationResult.NewChannels)}");
                    }
                    
                    warnings.Add("");
                    warnings.Add("All panels have been cleared to prevent display errors.");
                    warnings.Add("Your project has been kept. You can reconfigure your charts.");
                    warnings.Add("");
                    warnings.Add("Please review your task configuration in:");
                    warnings.Add("   Configuration → Task & Sample Rate");
                    
                    StoreProjectLoadWarning(warnings);
                    
                    DebugHelper.Log(DebugLevel.Info, "App", 
                        $"✅ Project '{currentProject}' kept — panels will be cleared");
                }
                else
                {
                    // 🔴 TASK N'EXISTE PAS DU TOUT → switcher vers Default
                    DebugHelper.Log(DebugLevel.Warning, "App", 
                        $"⚠️ Task '{configuredTask}' not found — will switch to Default project");
                    
                    // The task is gone, so a switch to the "Default" project is queued. It takes
                    // effect only where ConsumePendingProjectSwitch is called.
                    var warnings = new List<string>
                    {
                        $"The task '{configuredTask}' referenced by project '{currentProject}' no longer exists on this system.",
                        "",
                        "The task may have been deleted or renamed in NI MAX.",
                        "",
                        "⚠️ The default empty project has been loaded.",
                        "All panels and chart configurations from the previous project are no longer accessible.",
                        "",
                        "To resume work:",
                        "   1. Go to Configuration → Task & Sample Rate to select a valid task",
                        "   2. Go to Configuration → Project Setup to create or switch projects",
                    };
                    
                    StoreProjectLoadWarning(warnings);
                    StorePendingProjectSwitch("Default");
                }
                
                // Vider les erreurs différées
                try
                {
                    var defSvc = _host.Services.GetService<IDeferredErrorService>();
                    // Errors queued during validation are discarded, because the warning stored
                    // above already explains the same problem.
                    if (defSvc != null && defSvc.PendingErrorCount > 0)
                    {
                        defSvc.FlushErrors();
                    }
                }
                catch { }
            }
            catch (OperationCanceledException)
            {
                throw; // Géré par l'appelant
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "App", 
                    $"⚠️ Erreur validation task: {ex.Message}");
            }

            DebugHelper.Log(DebugLevel.Info, "App", "✅ RestoreProject terminé");
        }
        catch (OperationCanceledException)
        {
            throw; // Géré par l'appelant
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur restauration projet");
            // Any unexpected failure also sets the load-issue flags through
            // StoreProjectLoadWarning, so the workspace starts without restoring panels.
            StoreProjectLoadWarning(new List<string> 
            { 
                $"Error loading project: {ex.Message}",
                "The workspace will start empty.",
                "Please check your project configuration."
            });
        }
    }

    /// <summary>
    /// Appelé après l'authentification de l'utilisateur :
    /// charge les paramètres complets depuis UnifiedCache puis affiche les erreurs non critiques.
    /// </summary>
    public async Task OnUserAuthenticatedAsync()
    {
        try
        {
            DebugHelper.Log(DebugLevel.Info, "App", "🔓 OnUserAuthenticatedAsync - Début");

            var unifiedCache = _host.Services.GetRequiredService<IUnifiedCacheService>();
            var deferredErrors = _host.Services.GetRequiredService<IDeferredErrorService>();

            // ⚠️ CRITICAL: Skip LoadFullSettingsAsync if task validation failed at startup.
            // Calling LoadFullSettingsAsync again would fail on the same invalid task,
            // fill the errors queue, and block warnings from being shown.
            if (App.ProjectHadLoadIssues)
            {
                DebugHelper.Log(DebugLevel.Warning, "App",
                    "⚠️ ProjectHadLoadIssues=true — skipping LoadFullSettingsAsync");

                // Collection mode is turned off before the flush, so later errors are shown
                // directly instead of piling up in an unread queue.
                deferredErrors.DisableCollectionMode();
                deferredErrors.FlushErrors(); // Discard stale errors from startup
                
                DebugHelper.Log(DebugLevel.Info, "App", "🔓 OnUserAuthenticatedAsync - Fin (skipped)");
                return;
            }

            // ✅ 1. Charger TOUS les paramètres utilisateur depuis la base de données
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                // A timeout or failure here jumps to the catch. Collection mode is then never
                // disabled, and the queued errors are never shown.
                await unifiedCache.LoadFullSettingsAsync(cts.Token);
            }

            DebugHelper.Log(DebugLevel.Info, "App",
                $"✅ Channels chargés: {unifiedCache.GetCurrentTaskChannels()?.Count ?? 0}");

            // ✅ 2. Désactiver le mode collection
            deferredErrors.DisableCollectionMode();

            // ✅ 3. Afficher les erreurs accumulées de façon professionnelle (non bloquant)
            await ShowNonCriticalErrorsAsync();

            DebugHelper.Log(DebugLevel.Info, "App", "🔓 OnUserAuthenticatedAsync - Fin");
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur OnUserAuthenticatedAsync");
        }
    }

    /// <summary>
    /// Affiche les erreurs non-critiques de façon professionnelle et non bloquante.
    /// Les erreurs critiques sont affichées immédiatement.
    /// Les autres sont affichées dans un seul dialogue récapitulatif.
    /// 
    /// FILTRE: Ignore les erreurs liées aux tâches/projets car elles sont montrées
    /// par RestoreLastProjectFromCacheAsync avec un warning contextuel précis.
    /// Seules les erreurs non-task sont affichées ici.
    /// Exemple: Erreur d'enregistrement des modules → AFFICHÉ
    /// Exemple: Task inexistante dans project → SUPPRIMÉ (déjà géré par RestoreLastProject)
    /// </summary>
    private async Task ShowNonCriticalErrorsAsync()
    {
        try
        {
            // ✅ Si ProjectHadLoadIssues, RestoreLastProjectFromCacheAsync a déjà montré
            // les warnings avec contexte complet. Les erreurs au niveau système/config
            // ne doivent JAMAIS être affichées dans ce cas — toutes sont liées au task invalide.
            if (ProjectHadLoadIssues)
            {
                DebugHelper.Log(DebugLevel.Info, "App", "ℹ️ ProjectHadLoadIssues=true — flushing all deferred errors silently");
                _host.Services.GetService<IDeferredErrorService>()?.FlushErrors();
                return;
            }

            var deferredErrors = _host.Services.GetService<IDeferredErrorService>();
            if (deferredErrors == null || deferredErrors.PendingErrorCount == 0)
                return;

            // Obtenir toutes les erreurs
            var allErrors = deferredErrors.FlushErrors();
            if (allErrors == null || allErrors.Count == 0)
                return;

            // ✅ FILTRER: Supprimer les erreurs liées aux tâches/projets
            // Ces erreurs ont déjà été montrées par RestoreLastProjectFromCacheAsync
            // avec un warning contextuel complet
            var nonTaskErrors = allErrors.Where(e => 
                e.Severity != ErrorSeverity.Critical && // Critiques toujours affichées ailleurs
                !ContainsAny(e.Title, "Task", "Tâche", "Project", "Projet") && // Exclure erreurs de tâche
                !ContainsAny(e.Message, "task", "tâche", "not found", "was not found", "does not exist", "n'existe pas", "-200088") // Exclure inexistence tâche
            ).ToList();

            // Si pas d'erreurs non-task, on arrête
            if (nonTaskErrors.Count == 0)
            {
                return;
            }

            DebugHelper.Log(DebugLevel.Info, "App", $"📢 Displaying {nonTaskErrors.Count} non-critical errors");

            // Construire un message récapitulatif
            var message = new System.Text.StringBuilder();
            message.AppendLine("The following non-critical issues were detected:");
            message.AppendLine();

            foreach (var error in nonTaskErrors)
            {
                var icon = GetSeverityIcon(error.Severity);
                message.AppendLine($"{icon} {error.Title}");
                message.AppendLine($"   {error.Message}");
                message.AppendLine();
            }

            message.AppendLine("You can check your configuration in the Settings menu.");

            // Afficher un seul dialogue récapitulatif
            var dialogService = _host.Services.GetService<IDialogService>();
            if (dialogService != null)
            {
                dialogService.ShowWarning(
                    message.ToString(),
                    "Configuration Warnings"
                );
            }
            else
            {
                MessageBox.Show(
                    message.ToString(),
                    "Configuration Warnings",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur ShowNonCriticalErrorsAsync");
        }
    }

    /// <summary>
    /// Vérifie si une chaîne contient au moins un des mots-clés donnés (insensible à la casse)
    /// </summary>
    private static bool ContainsAny(string? text, params string[] keywords)
    {
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var keyword in keywords)
        {
            // The match is an ordinal, case-insensitive substring test. For example, "task"
            // matches "Multitasking" and "TASK_01".
            if (text.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// ✅ Charge les paramètres post-authentification (LoadFullSettingsAsync)
    /// puis désactive le mode collection des erreurs différées.
    /// </summary>
    public async Task LoadPostAuthDataAsync()
    {
        try
        {
            DebugHelper.Log(DebugLevel.Info, "App", "🔓 LoadPostAuthDataAsync - Début");

            // ⚠️ CRITICAL: Skip if task validation failed at startup
            if (App.ProjectHadLoadIssues)
            {
                DebugHelper.Log(DebugLevel.Warning, "App",
                    "⚠️ ProjectHadLoadIssues=true — skipping LoadFullSettingsAsync");

                var dfErr = _host.Services.GetRequiredService<IDeferredErrorService>();
                dfErr.DisableCollectionMode();
                dfErr.FlushErrors();
                
                DebugHelper.Log(DebugLevel.Info, "App", "🔓 LoadPostAuthDataAsync - Fin (skipped)");
                return;
            }

            var unifiedCache = _host.Services.GetRequiredService<IUnifiedCacheService>();
            var deferredErrorsSvc = _host.Services.GetRequiredService<IDeferredErrorService>();

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            {
                await unifiedCache.LoadFullSettingsAsync(cts.Token);
            }
            
            DebugHelper.Log(DebugLevel.Info, "App", 
                $"✅ Channels chargés: {unifiedCache.GetCurrentTaskChannels()?.Count ?? 0}");

            deferredErrorsSvc.DisableCollectionMode();
            
            DebugHelper.Log(DebugLevel.Info, "App", "🔓 LoadPostAuthDataAsync - Fin");
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur LoadPostAuthDataAsync");
        }
    }

    /// <summary>
    /// Affiche les erreurs différées qui se sont accumulées lors de l'initialisation.
    /// </summary>
    public async Task ShowDeferredErrorsAsync()
    {
        try
        {
            var deferredErrors = _host.Services.GetService<IDeferredErrorService>();
            if (deferredErrors == null || deferredErrors.PendingErrorCount == 0)
                return;

            // Unlike ShowNonCriticalErrorsAsync, this shows every queued error, critical and
            // task-related ones included, without filtering.
            var errors = deferredErrors.FlushErrors();
            if (errors == null || errors.Count == 0)
                return;

            DebugHelper.Log(DebugLevel.Info, "App", $"📢 Affichage de {errors.Count} erreurs différées");

            var message = new System.Text.StringBuilder();
            message.AppendLine("Les problèmes suivants ont été détectés au démarrage :");
            message.AppendLine();

            foreach (var error in errors)
            {
                var icon = GetSeverityIcon(error.Severity);
                message.AppendLine($"{icon} {error.Title}");
                message.AppendLine($"   {error.Message}");
                message.AppendLine();
            }

            message.AppendLine("Vous pouvez configurer les tâches dans le menu Configuration.");

            var dialogService = _host.Services.GetService<IDialogService>();
            if (dialogService != null)
            {
                dialogService.ShowWarning(
                    message.ToString(),
                    "Avertissements de démarrage"
                );
            }
            else
            {
                MessageBox.Show(
                    message.ToString(),
                    "Avertissements de démarrage",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur affichage erreurs différées");
        }
    }

    /// <summary>
    /// Retourne l'icône appropriée pour la sévérité
    /// </summary>
    private string GetSeverityIcon(ErrorSeverity severity)
    {
        return severity switch
        {
            ErrorSeverity.Info => "ℹ️",
            ErrorSeverity.Warning => "⚠️",
            ErrorSeverity.Error => "❌",
            ErrorSeverity.Critical => "🚨",
            _ => "•"
        };
    }

    /// <summary>
    /// Indique si le panel restore doit être sauté au prochain démarrage.
    /// ✅ Protégé par lock pour éviter les race conditions async.
    /// </summary>
    public static bool ShouldSkipPanelRestore
    {
        get
        {
            lock (_warningsLock)
            {
                return _shouldSkipPanelRestore;
            }
        }
    }

    /// <summary>
    /// ✅ Indique si le chargement du projet a eu des problèmes (ex: task invalide).
    /// Les vues doivent vérifier ce flag pour éviter d'afficher des dialogs d'erreur.
    /// Protégé par lock pour éviter les race conditions async.
    /// </summary>
    public static bool ProjectHadLoadIssues
    {
        get
        {
            lock (_warningsLock)
            {
                return _projectHadLoadIssues;
            }
        }
    }

    /// <summary>
    /// ✅ Returns the name of the project to switch to (e.g., "Default").
    /// Set when a task validation fails at restore time.
    /// </summary>
    public static string? PendingDefaultProjectSwitch
    {
        get
        {
            lock (_warningsLock)
            {
                return _pendingDefaultProjectSwitch;
            }
        }
    }

    /// <summary>
    /// Nettoie le flag après avoir sauté le restore
    /// </summary>
    public static void ClearSkipPanelRestoreFlag()
    {
        lock (_warningsLock)
        {
            _shouldSkipPanelRestore = false;
        }
    }

    /// <summary>
    /// Remet à zéro le flag de problème de chargement du projet.
    /// </summary>
    public static void ClearProjectLoadIssues()
    {
        lock (_warningsLock)
        {
            _projectHadLoadIssues = false;
        }
    }

    /// <summary>
    /// ✅ Consumes and returns the pending default project switch, then clears it.
    /// Returns null if no switch is pending. Thread-safe.
    /// </summary>
    public static string? ConsumePendingProjectSwitch()
    {
        lock (_warningsLock)
        {
            // Reading and clearing happen under one lock, so two callers can never both receive
            // the same pending switch. The second one gets null.
            var pending = _pendingDefaultProjectSwitch;
            _pendingDefaultProjectSwitch = null;
            return pending;
        }
    }

    /// <summary>
    /// ✅ Stocke les warnings du projet pour affichage au démarrage.
    /// Ignore les warnings NULL ou vides.
    /// Protégé par lock pour éviter les race conditions async.
    /// </summary>
    private void StoreProjectLoadWarning(List<string>? warnings)
    {
        // ✅ Guard: Ignorer les warnings NULL ou vides
        if (warnings == null || warnings.Count == 0)
        {
            return;
        }

        lock (_warningsLock)
        {
            // The list is copied, so later changes to the caller's list do not affect the stored
            // warnings. A new call replaces earlier warnings rather than adding to them.
            _pendingProjectWarnings = new List<string>(warnings);
            // Both flags are set in the same lock as the warnings, so a reader never sees warnings
            // without the skip and load-issue flags.
            _shouldSkipPanelRestore = true;
            _projectHadLoadIssues = true;
        }
        DebugHelper.Log(DebugLevel.Info, "App", $"📋 {warnings.Count} warnings stockés + skip=true + loadIssues=true");
    }

    /// <summary>
    /// Stocke le nom d'un projet vers lequel il faut switcher automatiquement.
    /// Utilisé quand la task référencée par le projet n'existe plus.
    /// </summary>
    private void StorePendingProjectSwitch(string targetProject)
    {
        lock (_warningsLock)
        {
            _pendingDefaultProjectSwitch = targetProject;
        }
        DebugHelper.Log(DebugLevel.Info, "App", $"📋 Pending project switch stored: '{targetProject}'");
    }

    /// <summary>
    /// Récupère les warnings projet pour l'affichage.
    /// Clears la liste pour éviter affichage double.
    /// Protégé par lock pour éviter les race conditions async.
    /// </summary>
    public static List<string> GetPendingProjectWarnings()
    {
        lock (_warningsLock)
        {
            // A copy is returned and the stored list is cleared in the same lock, so each warning
            // is handed out once. A second call returns an empty list.
            var warnings = _pendingProjectWarnings.ToList();
            _pendingProjectWarnings.Clear();  // ✅ Clear après lecture
            return warnings;
        }
    }

    /// <summary>
    /// Vérifie s'il y a des warnings projet en attente d'affichage.
    /// ✅ Protégé par lock pour éviter les race conditions async.
    /// </summary>
    public static bool HasPendingProjectWarnings()
    {
        lock (_warningsLock)
        {
            return _pendingProjectWarnings.Count > 0;
        }
    }
    
    /// <summary>
    /// Pré-charge MainWindow en arrière-plan pour accélérer la navigation.
    /// ✅ OPTIMISATION: Crée la fenêtre sans l'afficher pour performances
    /// </summary>
    private async Task PreloadMainWindowAsync()
    {
        try
        {
            DebugHelper.Log(DebugLevel.Info, "App", "🔄 Pre-loading MainWindow...");
            
            // Resolve services on background thread
            await Task.Run(() =>
            {
                try
                {
                    var mainViewModel = _host.Services.GetService<MainWindowViewModel>();
                    var chartFactory = _host.Services.GetService<IChartViewModelFactory>();
                    var chartTitleService = _host.Services.GetService<IChartTitleService>();
                    var dialogService = _host.Services.GetService<IDialogService>();
                    var layoutService = _host.Services.GetService<IWindowLayoutService>();
                    var unifiedCache = _host.Services.GetService<IUnifiedCacheService>();

                    if (mainViewModel == null || chartFactory == null || chartTitleService == null ||
                        dialogService == null || layoutService == null || unifiedCache == null)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "App", "⚠️ Certains services ne sont pas disponibles pour le pre-load");
                        return;
                    }

                    // Create window on UI thread
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        try
                        {
                            // This instance is built with new, not taken from the container, so it
                            // is a separate object from the registered singleton MainWindow.
                            var window = new MainWindow(
                                mainViewModel,
                                chartFactory,
                                chartTitleService,
                                dialogService,
                                layoutService,
                                unifiedCache);
                            
                            // Ne PAS l'afficher
                            window.Hide();
                            DebugHelper.Log(DebugLevel.Info, "App", "✅ MainWindow pre-loaded successfully");
                        }
                        catch (Exception ex)
                        {
                            DebugHelper.LogException("App", ex, "Error creating MainWindow during pre-load");
                        }
                    });
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("App", ex, "Error in pre-load thread");
                }
            });
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Pre-load error (non-critical)");
        }
    }

    /// <summary>
    /// Initialise le système de navigation entre fenêtres.
    /// </summary>
    private void InitializeNavigation()
    {
        _navigationService = _host.Services.GetRequiredService<INavigationService>();
        _windowManager = _host.Services.GetRequiredService<WindowManager>();
        _navigationService.NavigationRequested += OnNavigationRequested;
        DebugHelper.Log(DebugLevel.Info, "App", "✅ Navigation initialisée");
    }

    /// <summary>
    /// Gère les demandes de navigation du service.
    /// </summary>
    private void OnNavigationRequested(object? sender, NavigationEventArgs e)
    {
        // S'assurer qu'on est sur le thread UI
        Dispatcher.Invoke(() =>
        {
            _windowManager.HandleNavigation(e);
        });
    }

    /// <summary>
    /// Démarre l'application avec le système de navigation.
    /// Version sécurisée avec gestion d'erreurs.
    /// </summary>
    private void StartApplicationWithNavigation()
    {
        // TOUJOURS montrer le login en premier pour la sécurité
        if (RequiresLogin())
        {
            // RequiresLogin always returns true, so the app-selection branch below is never taken.
            _navigationService.ShowLogin(hideBackground: true);
        }
        else
        {
            _navigationService.ShowAppSelection();
        }
    }

    /// <summary>
    /// Vérifie si l'application nécessite une authentification.
    /// </summary>
    private bool RequiresLogin()
    {
        return true; // Toujours montrer le login pour la sécurité
    }

    /// <summary>
    /// Applique le thème de l'interface.
    /// </summary>
    private void ApplyTheme(string themeName)
    {
        ThemeManager.Instance.ApplyTheme(themeName);
    }

    #endregion

    #region === GESTION D'EXCEPTIONS PREMIUM ===

    /// <summary>
    /// Enregistre tous les handlers d'exceptions globaux.
    /// CRITIQUE: Doit être appelé EN PREMIER dans OnStartup.
    /// </summary>
    private void RegisterGlobalExceptionHandlers()
    {
        // ✅ Thread UI (100% des exceptions XAML)
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        
        // ✅ Autres threads
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        
        // ✅ Tasks non observées
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        DebugHelper.Log(DebugLevel.Info, "App", "✅ Exception handlers enregistrés");
    }

    /// <summary>
    /// Gère les exceptions sur le thread UI (XAML parsing, etc.).
    /// CRITIQUE: C'est le handler qui attrape 100% des erreurs XAML.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        try
        {
            var exception = e.Exception;
            LogException("Dispatcher", exception);

            // ⭐ CRITIQUE: e.Handled = true pour ne PAS crasher
            e.Handled = true;

            // Afficher un message non-bloquant à l'utilisateur
            ShowNonFatalError($"Une erreur s'est produite:\n\n{exception.Message}", 
                "L'application va continuer.");
        }
        catch (Exception ex)
        {
            // Si même ça plante, on log en urgence
            DebugHelper.Log(DebugLevel.Critical, "App", $"💥 ERREUR HANDLER: {ex.Message}");
        }
    }

    /// <summary>
    /// Gère les exceptions non gérées sur d'autres threads.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        try
        {
            var exception = e.ExceptionObject as Exception;
            LogException("Unhandled", exception);

            // When IsTerminating is true, the process ends right after this handler returns. The
            // emergency shutdown is not awaited, so its stop and save steps may not finish.
            if (e.IsTerminating)
            {
                // Fermeture d'urgence
                _ = EmergencyShutdownAsync();
            }
        }
        catch (Exception ex)
        {
            DebugHelper.Log(DebugLevel.Critical, "App", $"💥 ERREUR HANDLER: {ex.Message}");
        }
    }

    /// <summary>
    /// Gère les Tasks non observées (async/await).
    /// IMPORTANT: Empêche les crashes silencieux.
    /// </summary>
    private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
    {
        try
        {
            DebugHelper.LogException("App", e.Exception, "UnobservedTaskException");
            // SetObserved keeps an unobserved task exception from being escalated by the runtime
            // when the task is finalized.
            e.SetObserved();  // Marquer comme observée
        }
        catch (Exception ex)
        {
            DebugHelper.Log(DebugLevel.Critical, "App", $"💥 ERREUR HANDLER: {ex.Message}");
        }
    }

    /// <summary>
    /// Log une exception avec format structuré.
    /// </summary>
    private void LogException(string source, Exception? ex)
    {
        // ExceptionObject may not be an Exception, in which case null is passed on to the logger.
        DebugHelper.LogException("App", ex!, $"{source.ToUpper()} EXCEPTION");
    }

    /// <summary>
    /// Fermeture d'urgence asynchrone pour sauvegarder l'état.
    /// </summary>
    private async Task EmergencyShutdownAsync()
    {
        // A zero timeout makes WaitAsync return false at once when another shutdown holds the
        // lock, so a second emergency shutdown returns without waiting or repeating the stop and
        // save steps.
        if (!await _shutdownLock.WaitAsync(0))
            return;

        try
        {
            // Setting this flag makes PerformSynchronousShutdown return at once if OnExit follows.
            _isShuttingDown = true;
            DebugHelper.Log(DebugLevel.Critical, "App", "🚨 EMERGENCY SHUTDOWN");

            // 1. Arrêter l'acquisition
            var acquisitionService = Services?.GetService<IDataAcquisitionService>();
            if (acquisitionService != null)
            {
                try
                {
                    // Each stop has a two-second limit, so an emergency exit waits at most about
                    // four seconds before the cache save.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await acquisitionService.StopAcquisitionAsync(cts.Token);
                }
                catch { }
            }

            // 2. Arrêter l'enregistrement
            var recordingService = Services?.GetService<IRecordingService>();
            if (recordingService != null)
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                    await recordingService.StopAllRecordingsAsync(cts.Token);
                }
                catch { }
            }

            // 3. Forcer sauvegarde UnifiedCache
            var unifiedCache = Services?.GetService<IUnifiedCacheService>();
            if (unifiedCache != null)
            {
                try
                {
                    unifiedCache.ForceSave();
                }
                catch { }
            }

            // _host will be disposed in OnExit()
        }
        finally
        {
            _shutdownLock.Release();
        }
    }

    /// <summary>
    /// OnExit override avec fermeture propre.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            DebugHelper.Log(DebugLevel.Info, "App", "═══ FERMETURE PROPRE ═══");

            // ✅ SYNCHRONOUS shutdown - wait for all cleanup to complete
            PerformSynchronousShutdown();
            // The return inside the try still runs the finally below, and the catch exists only to
            // log the error.
            return;
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "ERREUR OnExit");
            return;
        }
        finally
        {
            // The finally block runs on every exit path, including the early returns above.
            // Handler removal, log shutdown and mutex release therefore always happen once OnExit
            // is entered.
            try
            {
                // ✅ CRITICAL: Unsubscribe all event handlers to prevent memory leaks
                DispatcherUnhandledException -= OnDispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
                System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;

                if (_navigationService != null)
                {
                    _navigationService.NavigationRequested -= OnNavigationRequested;
                }
            }
            catch { }
            
            try
            {
                // ✅ CRITIQUE: Arrêter logging explicitement
                DebugHelper.ShutdownFileLogging();
            }
            catch { }

            // ✅ Libérer le mutex de single-instance
            if (_isFirstInstance && _appMutex != null)
            {
                try
                {
                    // ReleaseMutex throws ApplicationException when the calling thread does not
                    // own the mutex. That case is ignored, and the handle is still disposed below.
                    _appMutex.ReleaseMutex();
                }
                catch (ApplicationException)
                {
                    // Mutex not owned, ignore
                }
                
                _appMutex.Dispose();
                _appMutex = null;
            }

            // base.OnExit is called last so the Exit event fires only after all cleanup has
            // finished.
            base.OnExit(e);
        }
    }

    /// <summary>
    /// Performs synchronous shutdown with proper resource management.
    /// </summary>
    private void PerformSynchronousShutdown()
    {
        // OnExit can be reached after EmergencyShutdownAsync has already set the flag. In that
        // case this method returns at once, skipping layout, channel and cache saves as well as
        // host disposal.
        if (_isShuttingDown)
            return;
        _isShuttingDown = true;

        // ✅ CRITICAL: Sync panel locations FIRST (UI thread)
        try
        {
            // Chart positions are copied into the view model only when the caller is on the
            // window's own thread. The layout saved a few steps later reads from that view model,
            // so this copy must come first.
            if (System.Windows.Application.Current?.MainWindow is Views.MainWindow mainWindow 
                && mainWindow.CheckAccess())
            {
                mainWindow.SyncUIChartsToViewModel();
            }
        }
        catch { }

        // Stop acquisition (sync)
        try
        {
            var acquisitionService = Services?.GetService<IDataAcquisitionService>();
            // Acquisition is stopped before anything is persisted or released, so no new frames
            // reach the cache or the NI task while they are being saved and freed.
            if (acquisitionService != null && acquisitionService.IsRunning)
            {
                // GetAwaiter().GetResult() blocks the UI thread until the stop completes, and it
                // rethrows the original exception instead of an AggregateException. The
                // surrounding catch swallows it.
                acquisitionService.StopAcquisitionAsync().GetAwaiter().GetResult();
            }
        }
        catch { } // Silent failure during shutdown

        // Persist chart settings cache
        try
        {
            var projectManager = Services?.GetService<IProjectManagerService>();
            if (projectManager != null)
            {
                projectManager.PersistChartSettingsCacheAsync().GetAwaiter().GetResult();
            }
        }
        catch { } // Silent failure during shutdown

        // Persist UI layout
        try
        {
            var ws = Services?.GetService<WorkspaceViewModel>();
            if (ws != null)
            {
                ws.SaveCurrentLayoutAsync().GetAwaiter().GetResult();
            }
        }
        catch { } // Silent failure during shutdown

        // ✅ CRITIQUE: Sauvegarder ExpectedChannels AVANT ForceSave
        // La task NI est encore peuplée ici (pas encore Dispose).
        try
        {
            var unifiedCache = Services?.GetService<IUnifiedCacheService>();
            var niService = Services?.GetService<INIDeviceService>();
            
            if (unifiedCache != null && niService != null)
            {
                var taskConfig = unifiedCache.GetTaskAndSampleRateConfig();
                if (taskConfig != null && !string.IsNullOrEmpty(taskConfig.SelectedTask))
                {
                    DebugHelper.Log(DebugLevel.Info, "App", 
                        $"💾 Saving ExpectedChannels for task '{taskConfig.SelectedTask}'...");
                    
                    // Channel names must be read while the NI task is still loaded. Once
                    // ReleaseCurrentTask has run, this query has nothing to list, which is why
                    // this block sits before the final NI cleanup and before the cache is
                    // disposed.
                    var channels = niService.GetChannelNamesForTaskSilent(taskConfig.SelectedTask, false);
                    
                    // ✅ CRITICAL: Release NI task IMMEDIATELY after reading channels
                    // The task is no longer needed (acquisition already stopped above).
                    niService.ReleaseCurrentTask();
                    DebugHelper.Log(DebugLevel.Info, "App", 
                        "✅ NI task released after channel read");
                    // A null or empty channel list leaves the stored ExpectedChannels as they
                    // were. An unreadable task at exit therefore never wipes the list that the
                    // next startup compares against.
                    if (channels != null && channels.Count > 0)
                    {
                        // This list becomes the expected set that RestoreLastProjectFromCacheAsync
                        // passes to ValidateTaskChannels on the next start. Saving a wrong list
                        // here would trigger or hide a mismatch warning then.
                        taskConfig.ExpectedChannels = channels;
                        var tcToSave = taskConfig;
                        // Wait with a three-second limit returns false when the save has not
                        // finished, and shutdown carries on without it. The worker task keeps
                        // running in the background, so the config update may still land or may be
                        // cut off when the process ends.
                        if (!Task.Run(() =>
                        {
                            try { unifiedCache.UpdateTaskAndSampleRateConfig(tcToSave); }
                            catch (Exception ex)
                            { DebugHelper.Log(DebugLevel.Warning, "App", $"⚠️ UpdateConfig error: {ex.Message}"); }
                        }).Wait(TimeSpan.FromSeconds(3)))
                        {
                            DebugHelper.Log(DebugLevel.Warning, "App", "⚠️ UpdateTaskAndSampleRateConfig timeout (3s) — continuing shutdown");
                        }
                        else
                        {
                            DebugHelper.Log(DebugLevel.Info, "App", 
                                $"💾 ExpectedChannels updated: {channels.Count} channels " +
                                $"[{string.Join(", ", channels)}]");
                        }
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Warning, "App", 
                            $"⚠️ No channels for task '{taskConfig.SelectedTask}' " +
                            $"— keeping existing ({taskConfig.ExpectedChannels?.Count ?? 0})");
                    }
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Info, "App", 
                        "ℹ️ No task configured — skipping ExpectedChannels save");
                }
                
                // Flush all cache saves to database NOW (before Dispose)
                if (!Task.Run(() =>
                {
                    try { unifiedCache.ForceSave(); }
                    catch (Exception ex)
                    { DebugHelper.Log(DebugLevel.Warning, "App", $"⚠️ ForceSave error: {ex.Message}"); }
                }).Wait(TimeSpan.FromSeconds(3)))
                {
                    DebugHelper.Log(DebugLevel.Warning, "App", "⚠️ ForceSave timeout (3s) — continuing shutdown");
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Info, "App", "💾 ForceSave completed");
                }
            }
        }
        catch (Exception ex)
        {
            DebugHelper.Log(DebugLevel.Warning, "App", 
                $"⚠️ Error saving ExpectedChannels: {ex.Message}");
        }

        // ✅ Final NI cleanup (safety net)
        try
        {
            // This runs even when the channel-saving block returned early or threw, so the NI task
            // is released on every path through shutdown. A second release after the earlier one
            // is expected.
            var niService = Services?.GetService<INIDeviceService>();
            niService?.ReleaseCurrentTask();
            DebugHelper.Log(DebugLevel.Info, "App", "✅ NI resources released (final cleanup)");
        }
        catch { }

        // Dispose UnifiedCache (final flush + worker thread cleanup)
        try
        {
            var unifiedCache = Services?.GetService<IUnifiedCacheService>();
            if (unifiedCache != null)
            {
                // The cache is disposed after every step that writes to it (chart settings,
                // layout, ExpectedChannels, ForceSave). Moving this call earlier would drop those
                // writes.
                unifiedCache.Dispose();
                DebugHelper.Log(DebugLevel.Info, "App", "✅ UnifiedCache disposed");
            }
        }
        catch { } // Silent failure during shutdown

        // ✅ Cleanup services, drain the dispatcher, then dispose the host
        try
        {
            // Services are stopped and charts disposed while the container still exists, because
            // each one is looked up through Services, which reads from _host.
            ForceCleanupAllServices();
            // Invoke at Background priority returns only after every queued item at higher
            // priority has run. Callbacks posted by the cleanup above therefore execute before the
            // host is disposed.
            Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            ((IDisposable)_host)?.Dispose();
            DebugHelper.Log(DebugLevel.Info, "App", "✅ Host disposed — shutdown complete");
        }
        catch { }
    }

    /// <summary>
    /// Ferme l'application proprement.
    /// </summary>
    public void CloseApplication()
    {
        try
        {
            DebugHelper.Log(DebugLevel.Info, "App", "🚪 CloseApplication...");

            // Fermer toutes les fenêtres
            foreach (Window window in Windows)
            {
                window.Close();
            }

            // Déclencher OnExit
            Shutdown();
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Erreur CloseApplication");
        }
    }

    /// <summary>
    /// Force le cleanup de tous les services avant la fermeture complète.
    /// Appelé pendant la fermeture pour garantir que rien ne reste en mémoire.
    /// </summary>
    private void ForceCleanupAllServices()
    {
        // The pipeline is stopped before the broadcaster and charts are disposed, so no frame is
        // pushed into a consumer that has already been torn down.
        try
        {
            // 1. Stop processing pipeline
            var pipeline = Services?.GetService<ProcessingPipelineService>();
            pipeline?.Stop();

            // 2. Stop remote monitoring, then dispose broadcaster
            DataAcquisition.Services.Remote.DataBridge.Instance.Dispose();
            var broadcaster = Services?.GetService<SignalBroadcaster>();
            (broadcaster as IDisposable)?.Dispose();

            // 3. Dispose virtual signal calculator
            var virtualCalculator = Services?.GetService<VirtualSignalCalculator>();
            (virtualCalculator as IDisposable)?.Dispose();

            // 4. Workspace dispose all charts
            var workspace = Services?.GetService<WorkspaceViewModel>();
            workspace?.DisposeAllCharts();

            // 5. Final garbage collection
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("App", ex, "Cleanup error");
        }
    }

    /// <summary>
    /// Affiche une erreur fatale.
    /// </summary>
    private void ShowFatalError(string message)
    {
        if (_dialogService != null)
        {
            _dialogService.ShowError(message, "Erreur fatale");
        }
        else
        {
            MessageBox.Show(message, "Erreur fatale", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Affiche une erreur non-fatale (l'application continue).
    /// </summary>
    private void ShowNonFatalError(string message, string details)
    {
        if (_dialogService != null)
        {
            _dialogService.ShowWarning(message + "\n\n" + details, "Erreur");
        }
        else
        {
            MessageBox.Show(message + "\n\n" + details, "Erreur", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    #endregion
}
