/*
 * Wraps the NI-DAQmx .NET API and three native DAQmx C entry points. It enumerates devices and
 * physical channels, inspects and validates saved tasks, configures sample clocks, and builds new
 * tasks that it saves into NI MAX. Tasks loaded for acquisition go through a one-slot cache,
 * _currentTask with _currentTaskName, guarded by _taskLock. The load methods reuse the cached Task
 * when the name matches exactly; otherwise they dispose it, then load, verify and cache the new
 * task, and ReleaseCurrentTaskInternal empties the slot. GetTaskChannels instead loads its own
 * temporary Task and disposes it, leaving the cache alone. Most methods turn DAQmx failures into
 * empty lists, null or result objects, while LoadTaskForAcquisition and ConfigureTaskClock throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Windows;
using NationalInstruments.DAQmx;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Errors;
using DataAcquisition.Services.Handling;


namespace DataAcquisition.Services.NI
{
    /// <summary>
    /// Service pour gérer les périphériques NI-DAQmx
    /// <para>
    /// NIDeviceService — Management of NI-DAQmx devices, Tasks and Channels.
    /// 
    /// This service handles all interactions with the NI-DAQmx driver, including hardware
    /// enumeration, task loading, channel inspection, and creation / deletion of Tasks.
    /// </para>
    /// <para>
    /// <b>Key responsibilities</b>
    /// <list type="bullet">
    /// <item>Device discovery and enumeration (chassis, slots, module type)</item>
    /// <item>Task loading, validation and lifecycle management</item>
    /// <item>Channel enumeration per task (AI / AO / DI / DO / CI / CO)</item>
    /// <item>Task lifecycle: load, validate against expected channels, reuse or release</item>
    /// <item>Task and Channel creation, configuration and saving into NI MAX</item>
    /// </list>
    /// </para>
    /// <para>
    /// <b>Thread-safety</b>: task lifecycle operations are guarded with a lock on <c>_taskLock</c>.
    /// This ensures that at most one task instance is managed at a time, preventing resource
    /// conflicts when switching between tasks or running acquisitions.
    /// </para>
    /// <para>
    /// <b>Error handling</b>: DaqException is caught at the service layer and translated
    /// into user-friendly result objects (<see cref="NIOperationResult"/> or
    /// <see cref="NIChannelValidationResult"/>) so callers can display clear error messages
    /// without catching native exceptions.
    /// </para>
    /// <para>
    /// <b>P/Invoke</b>: This service declares the NI-DAQmx C API signatures used to read and write
    /// physical channel descriptions and to save tasks into NI MAX.
    /// </para>
    /// </summary>
    public class NIDeviceService : INIDeviceService
    {
        #region NI-DAQmx P/Invoke Constants

        /// <summary>
        /// Native DAQmx C library that the DllImport declarations below bind to. The library is
        /// resolved at the first call, so if it cannot be loaded the exception surfaces at that
        /// call, where the description helpers and SaveTaskToMAX catch it.
        /// </summary>
        private const string DaqMxDll = "nicaiu.dll";

        /// <summary>
        /// Flag for DAQmxSaveTask: overwrite existing task with the same name.
        /// </summary>
        private const uint DAQmx_Val_Save_Overwrite = 1;

        /// <summary>
        /// Flag for DAQmxSaveTask: allow the task to be visible/editable in NI MAX after save.
        /// </summary>
        private const uint DAQmx_Val_Save_AllowInteractiveEditing = 2;

        #endregion

        #region Fields

        /// <summary>
        /// Guards _currentTask and _currentTaskName together, so the pair always changes as one.
        /// Every public method that reads or replaces the cache takes this lock, and
        /// ReleaseCurrentTaskInternal relies on its callers already holding it.
        /// </summary>
        private readonly object _taskLock = new object();

        /// <summary>
        /// The single cached Task, shared with whoever received it from CurrentTask or a load
        /// method. The service disposes it on a load of another name, a forced reload,
        /// ReleaseCurrentTask, or DeleteTask of the same name.
        /// </summary>
        private Task _currentTask;
        /// <summary>
        /// Compared with == (ordinal, case-sensitive) to decide reuse. "Task1" and "task1"
        /// therefore count as different tasks, and asking for the second one reloads.
        /// </summary>
        private string _currentTaskName;

        /// <summary>
        /// Consulted only by LoadOrReuseTask: while IsCollectionMode is on, load failures are
        /// queued here instead of being reported at once.
        /// </summary>
        private readonly IDeferredErrorService _deferredErrors;
        /// <summary>
        /// Receives LoadOrReuseTask failures only when neither collection mode nor
        /// App.ProjectHadLoadIssues applies.
        /// </summary>
        private readonly IExceptionHandlerService _exceptionHandler;

        #endregion

        #region Properties

        /// <summary>
        /// Tâche actuellement chargée (en cache)
        /// </summary>
        public Task CurrentTask
        {
            // Only the read of the reference is locked. The Task returned is still the cached
            // instance, and the next release or replacement disposes it.
            get { lock (_taskLock) { return _currentTask; } }
        }

        /// <summary>
        /// Nom de la tâche actuellement chargée
        /// </summary>
        public string CurrentTaskName
        {
            // Null whenever nothing is cached, because ReleaseCurrentTaskInternal clears it
            // together with _currentTask.
            get { lock (_taskLock) { return _currentTaskName; } }
        }

        #endregion

        #region NI-DAQmx Native API

        /// <summary>
        /// Sets the physical channel description (comment/label).
        /// </summary>
        [DllImport(DaqMxDll, CallingConvention = CallingConvention.StdCall,
            EntryPoint = "DAQmxSetPhysicalChanDescription")]
        private static extern int DAQmxSetPhysicalChanDescription(string physicalChannel, string description);

        /// <summary>
        /// Gets the physical channel description (comment/label).
        /// </summary>
        [DllImport(DaqMxDll, CallingConvention = CallingConvention.StdCall,
            EntryPoint = "DAQmxGetPhysicalChanDescription")]
        private static extern int DAQmxGetPhysicalChanDescription(
            string physicalChannel,
            [MarshalAs(UnmanagedType.LPStr)] StringBuilder description,
            uint bufferSize);

        /// <summary>
        /// Saves the task to NI MAX with the specified name and options.
        /// Signature: int32 DAQmxSaveTask(TaskHandle, const char* saveAs, const char* author, uint32 options)
        /// </summary>
        [DllImport(DaqMxDll, CallingConvention = CallingConvention.StdCall)]
        private static extern int DAQmxSaveTask(
            IntPtr taskHandle,
            string saveAs,
            string author,
            uint options);

        #endregion

        #region Constructor

        /// <summary>
        /// Constructeur
        /// </summary>
        /// <param name="deferredErrors">Gestionnaire des erreurs post-chargement (injecté)</param>
        /// <param name="exceptionHandler">Handler centralisé (injecté)</param>
        public NIDeviceService(
            IDeferredErrorService deferredErrors,
            IExceptionHandlerService exceptionHandler)
        {
            // Both dependencies are required here because the error paths of LoadOrReuseTask call
            // them without null checks.
            _deferredErrors = deferredErrors ?? throw new ArgumentNullException(nameof(deferredErrors));
            _exceptionHandler = exceptionHandler ?? throw new ArgumentNullException(nameof(exceptionHandler));
            DebugHelper.Log(DebugLevel.Info, "NIDeviceService", "✅ NIDeviceService initialized (with error handling)");
        }
        #endregion

        #region Device Management

        /// <summary>
        /// Returns device names in driver order, unsorted. A null Devices array or a DaqException
        /// gives an empty list rather than an error.
        /// </summary>
        public List<string> GetAllDeviceNames()
        {
            try
            {
                return DaqSystem.Local.Devices?.ToList() ?? new List<string>();
            }
            catch (DaqException ex)
            {
                DebugHelper.LogException("NIDeviceService", ex, "GetAllDeviceNames");
                return new List<string>();
            }
        }

        /// <summary>
        /// Fills NIDeviceInfo one property at a time so that one unreadable property does not lose
        /// the rest. Each read falls back to a placeholder, and channel arrays go through
        /// GetArraySafe. Only a DaqException from LoadDevice marks the device inaccessible;
        /// IsAccessible is set to true only once every later step has run.
        /// </summary>
        public NIDeviceInfo GetDeviceInfo(string deviceName)
        {
            var info = new NIDeviceInfo { DeviceName = deviceName };
            try
            {
                var device = DaqSystem.Local.LoadDevice(deviceName);
                try { info.ProductType = device.ProductType; } catch { info.ProductType = "Unknown"; }
                // X8 gives upper-case hex padded to at least eight digits; for example, 0x1A2B
                // becomes 00001A2B.
                try { info.SerialNumber = device.SerialNumber.ToString("X8"); } catch { info.SerialNumber = "N/A"; }
                // If the read throws, IsSimulated keeps the NIDeviceInfo default instead of a
                // placeholder.
                try { info.IsSimulated = device.IsSimulated; } catch { }
                // Chassis and slot are derived from the name text alone, not from the driver,
                // using the "Mod" split in ParseChassisName and ParseSlotNumber.
                info.ChassisName = ParseChassisName(deviceName);
                info.SlotNumber = ParseSlotNumber(deviceName);
                info.AIChannels = GetArraySafe(() => device.AIPhysicalChannels);
                info.AOChannels = GetArraySafe(() => device.AOPhysicalChannels);
                info.DIChannels = GetArraySafe(() => device.DILines);
                info.DOChannels = GetArraySafe(() => device.DOLines);
                info.CIChannels = GetArraySafe(() => device.CIPhysicalChannels);
                info.COChannels = GetArraySafe(() => device.COPhysicalChannels);
                info.IsAccessible = true;
            }
            catch (DaqException ex)
            {
                // ErrorMessage keeps the raw DAQmx text. Exception types other than DaqException
                // thrown by LoadDevice are not caught and reach the caller.
                info.IsAccessible = false;
                info.ErrorMessage = ex.Message;
                DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                    $"⚠️ Device '{deviceName}' not accessible: {ex.Message}");
            }
            return info;
        }

        /// <summary>
        /// LoadDevice and SelfTest share one try, so an unknown name and a failed test both come
        /// back as Fail carrying the DAQmx error code. Exceptions other than DaqException
        /// propagate.
        /// </summary>
        public NIOperationResult SelfTestDevice(string deviceName)
        {
            try
            {
                DaqSystem.Local.LoadDevice(deviceName).SelfTest();
                return NIOperationResult.Ok("Self-test passed for " + deviceName);
            }
            catch (DaqException ex)
            {
                return NIOperationResult.Fail("Self-test failed: " + ex.Message, ex.Error, ex);
            }
        }

        /// <summary>
        /// Same pattern as SelfTestDevice, with Reset in place of SelfTest.
        /// </summary>
        public NIOperationResult ResetDevice(string deviceName)
        {
            try
            {
                DaqSystem.Local.LoadDevice(deviceName).Reset();
                return NIOperationResult.Ok(deviceName + " reset successfully");
            }
            catch (DaqException ex)
            {
                return NIOperationResult.Fail("Reset failed: " + ex.Message, ex.Error, ex);
            }
        }

        #endregion

        #region Task Inspection

        /// <summary>
        /// Returns the task names stored in MAX, sorted case-insensitively, so "beta" falls between
        /// "Alpha" and "Gamma". CreateAndSaveTask uses this list for its duplicate check; a
        /// DaqException here gives an empty list, which lets that check pass.
        /// </summary>
        public List<string> GetAllTaskNames()
        {
            try
            {
                string[] taskNames = DaqSystem.Local.Tasks;
                if (taskNames == null || taskNames.Length == 0)
                    return new List<string>();

                return taskNames.OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
            }
            catch (DaqException ex)
            {
                DebugHelper.LogException("NIDeviceService", ex, "GetAllTaskNames");
                return new List<string>();
            }
        }

        /// <summary>
        /// Inspects a task without touching the cache. It loads a separate Task, verifies it,
        /// collects AI, AO, DI, DO, CI and CO channels into NIChannelInfo, and disposes the Task in
        /// finally. Failures are logged and the method returns whatever was collected, which is an
        /// empty list when the load or Verify fails.
        /// </summary>
        public List<NIChannelInfo> GetTaskChannels(string taskName)
        {
            var channels = new List<NIChannelInfo>();
            // Blank names return before any driver call.
            if (string.IsNullOrWhiteSpace(taskName)) return channels;

            Task t = null;
            try
            {
                t = DaqSystem.Local.LoadTask(taskName);
                // Verify makes DAQmx check the saved configuration. A task whose hardware is
                // unavailable fails here with a DaqException before any channel is read.
                t.Control(TaskAction.Verify);
                DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                    $"📋 Loading channels for task '{taskName}'");

                try
                {
                    // AI channels are read inline rather than through ReadChannelsSafe because
                    // they also need unit, measurement type and scale name. An exception while
                    // iterating stops the remaining AI channels but keeps those already added, and
                    // the other channel kinds are still read.
                    if (t.AIChannels != null && t.AIChannels.Count > 0)
                    {
                        foreach (AIChannel ch in t.AIChannels)
                        {
                            var info = new NIChannelInfo
                            {
                                PhysicalName = ch.PhysicalName ?? "",
                                VirtualName = ch.VirtualName ?? "",
                                ChannelType = "AI",
                                Unit = GetScaledUnit(ch),
                                MeasurementType = SafeGetMeasurementType(ch),
                            };
                            // Read on its own so that a channel whose scale name cannot be read is
                            // still added, with ScaleName left at its default.
                            try { info.ScaleName = ch.CustomScaleName ?? ""; } catch { }
                            channels.Add(info);
                        }
                    }
                }
                catch (Exception aiEx) { DebugHelper.Log(DebugLevel.Debug, "NIDeviceService", $"  AI enumeration: {aiEx.Message}"); }

                // Each converter casts the untyped item back to its channel class. A failure on
                // one item is logged inside ReadChannelsSafe and the loop moves on, so one bad
                // channel costs only itself. Non-AI entries carry only names and the type code.
                ReadChannelsSafe(t.AOChannels, "AO", channels, ch => new NIChannelInfo { PhysicalName = ((AOChannel)ch).PhysicalName ?? "", VirtualName = ((AOChannel)ch).VirtualName ?? "", ChannelType = "AO" });
                ReadChannelsSafe(t.DIChannels, "DI", channels, ch => new NIChannelInfo { PhysicalName = ((DIChannel)ch).PhysicalName ?? "", VirtualName = ((DIChannel)ch).VirtualName ?? "", ChannelType = "DI" });
                ReadChannelsSafe(t.DOChannels, "DO", channels, ch => new NIChannelInfo { PhysicalName = ((DOChannel)ch).PhysicalName ?? "", VirtualName = ((DOChannel)ch).VirtualName ?? "", ChannelType = "DO" });
                ReadChannelsSafe(t.CIChannels, "CI", channels, ch => new NIChannelInfo { PhysicalName = ((CIChannel)ch).PhysicalName ?? "", VirtualName = ((CIChannel)ch).VirtualName ?? "", ChannelType = "CI" });
                ReadChannelsSafe(t.COChannels, "CO", channels, ch => new NIChannelInfo { PhysicalName = ((COChannel)ch).PhysicalName ?? "", VirtualName = ((COChannel)ch).VirtualName ?? "", ChannelType = "CO" });

                DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                    $"✅ Task '{taskName}': {channels.Count} channel(s) found");
            }
            catch (DaqException ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                    $"⚠️ Error loading task '{taskName}': [{ex.Error}] {ex.Message}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("NIDeviceService", ex, $"GetTaskChannels '{taskName}'");
            }
            finally
            {
                // Disposing the temporary Task frees its driver resources. The empty catch keeps a
                // dispose failure from replacing the channel list being returned.
                try { t?.Dispose(); } catch { }
            }
            return channels;
        }

        #endregion

        #region Task Management

        /// <summary>
        /// Loads a task into the shared cache for acquisition. Unlike LoadOrReuseTask, it rethrows
        /// on failure instead of returning null, and it has no forceReload: reuse happens whenever
        /// a task is cached under exactly this name.
        /// </summary>
        public Task LoadTaskForAcquisition(string taskName)
        {
            lock (_taskLock)
            {
                try
                {
                    if (_currentTask != null && _currentTaskName == taskName)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "NIDeviceService", $"📦 Reusing task: {taskName}");
                        return _currentTask;
                    }

                    // The previous task is disposed before the new one is loaded, so its hardware
                    // is free for the new task. If the new load then fails, the cache ends up
                    // empty rather than holding the old task.
                    ReleaseCurrentTaskInternal();

                    DebugHelper.Log(DebugLevel.Info, "NIDeviceService", $"🔄 Loading task for acquisition: {taskName}");

                    Task t = DaqSystem.Local.LoadTask(taskName);
                    // The cache is filled only after Verify succeeds, so _currentTask never holds
                    // a task that failed verification.
                    t.Control(TaskAction.Verify);
                    _currentTask = t;
                    _currentTaskName = taskName;

                    DebugHelper.Log(DebugLevel.Info, "NIDeviceService", $"✅ Task loaded: {taskName}");
                    return t;
                }
                catch (DaqException ex)
                {
                    DebugHelper.LogException("NIDeviceService", ex, $"DAQ error loading task '{taskName}'");
                    // Leaves both cache fields null before throw; rethrows the same exception with
                    // its stack trace intact.
                    ReleaseCurrentTaskInternal();
                    throw;
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("NIDeviceService", ex, $"Error loading task '{taskName}'");
                    ReleaseCurrentTaskInternal();
                    throw;
                }
            }
        }

        /// <summary>
        /// Public way to empty the cache; it takes the lock that ReleaseCurrentTaskInternal expects
        /// callers to hold.
        /// </summary>
        public void ReleaseCurrentTask()
        {
            lock (_taskLock)
            {
                ReleaseCurrentTaskInternal();
            }
        }

        /// <summary>
        /// Deletes a task from MAX, first disposing the cached instance if it has exactly this
        /// name, so the service holds no Task for a deleted definition. The lock covers only that
        /// check; the driver delete runs outside it. Exceptions other than DaqException are
        /// reported with error code 0.
        /// </summary>
        public NIOperationResult DeleteTask(string taskName)
        {
            try
            {
                lock (_taskLock)
                {
                    if (_currentTaskName == taskName) ReleaseCurrentTaskInternal();
                }
                DaqSystem.Local.DeleteTask(taskName);
                DebugHelper.Log(DebugLevel.Info, "NIDeviceService", $"✅ Task '{taskName}' deleted from NI MAX");
                return NIOperationResult.Ok("Task '" + taskName + "' deleted");
            }
            catch (DaqException ex)
            {
                return NIOperationResult.Fail("Delete failed: " + ex.Message, ex.Error, ex);
            }
            catch (Exception ex)
            {
                return NIOperationResult.Fail("Delete failed: " + ex.Message, 0, ex);
            }
        }

        #endregion

        #region Channel Validation

        /// <summary>
        /// Compares a task's AI channel names with the caller's list, ignoring case. Example:
        /// expected [A, B] and actual [b, C] give missing [A] and added [C], so the result is
        /// ChannelsMismatch. A null or empty expected list is treated as a first run and accepted
        /// with the actual names. A blank task name, an unloadable task and any later exception all
        /// return TaskNotFound.
        /// </summary>
        public NIChannelValidationResult ValidateTaskChannels(string taskName, List<string> expectedChannels)
        {
            if (string.IsNullOrEmpty(taskName))
                return NIChannelValidationResult.TaskNotFound(taskName ?? "");

            try
            {
                // The silent loader raises no dialog for a missing task, but it still goes through
                // the cache, so validating a different name disposes whatever task was cached.
                Task t = LoadOrReuseTaskSilent(taskName);
                if (t == null)
                    return NIChannelValidationResult.TaskNotFound(taskName);

                // Only AI channels count, named by virtual name with the physical name as
                // fallback.
                var actualChannels = ExtractChannelNames(t);

                DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                    $"🔍 Validation task '{taskName}': " +
                    $"expected={expectedChannels?.Count ?? 0}, actual={actualChannels.Count}");

                if (expectedChannels == null || expectedChannels.Count == 0)
                {
                    DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                        $"ℹ️ Pas de canaux attendus — première exécution, validation OK");
                    return NIChannelValidationResult.Valid(actualChannels);
                }

                // The sets give case-insensitive lookups, while the lists below keep the callers'
                // order and spelling. A name repeated in expectedChannels and absent from the task
                // appears in missing once per repetition.
                var expectedSet = new HashSet<string>(expectedChannels, StringComparer.OrdinalIgnoreCase);
                var actualSet = new HashSet<string>(actualChannels, StringComparer.OrdinalIgnoreCase);

                var missing = expectedChannels.Where(ch => !actualSet.Contains(ch)).ToList();
                var added = actualChannels.Where(ch => !expectedSet.Contains(ch)).ToList();

                if (missing.Count == 0 && added.Count == 0)
                {
                    DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                        $"✅ Task '{taskName}': tous les canaux correspondent");
                    return NIChannelValidationResult.Valid(actualChannels);
                }

                DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                    $"⚠️ Task '{taskName}' channels mismatch: " +
                    $"missing={missing.Count}, added={added.Count}");

                if (missing.Count > 0)
                    DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                        $"   Missing: {string.Join(", ", missing)}");
                if (added.Count > 0)
                    DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                        $"   Added: {string.Join(", ", added)}");

                return NIChannelValidationResult.ChannelsMismatch(actualChannels, missing, added);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("NIDeviceService", ex,
                    $"Erreur validation channels pour '{taskName}'");
                // Also covers failures after a successful load, such as while reading channel
                // names.
                return NIChannelValidationResult.TaskNotFound(taskName);
            }
        }

        /// <summary>
        /// Cache-aware loader that turns load failures into null. It returns the cached task when
        /// the name matches and forceReload is false; otherwise it disposes the cache, then loads,
        /// verifies and caches the task. On failure it leaves the cache empty and reports the error
        /// in the first way that applies: queued in _deferredErrors during collection mode, only
        /// logged when App.ProjectHadLoadIssues is set, or passed to _exceptionHandler.
        /// </summary>
        public Task LoadOrReuseTask(string taskName, bool forceReload = false)
        {
            lock (_taskLock)
            {
                try
                {
                    if (!forceReload && _currentTask != null && _currentTaskName == taskName)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "NIDeviceService",
                            $"📦 Réutilisation task: {taskName}");
                        return _currentTask;
                    }

                    // forceReload only skips the reuse check and adds this log line; the reload
                    // itself follows the same path as a name change.
                    if (forceReload)
                    {
                        DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                            $"🔄 Force reload task: {taskName} (cache ignored)");
                    }

                    ReleaseCurrentTaskInternal();
                    DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                        $"🔄 Chargement task: {taskName}");
                    var t = DaqSystem.Local.LoadTask(taskName);
                    t.Control(TaskAction.Verify);

                    _currentTask = t;
                    _currentTaskName = taskName;

                    DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                        $"✅ Task chargée: {taskName}");

                    return t;
                }
                catch (DaqException ex)
                {
                    DebugHelper.LogException("NIDeviceService", ex,
                        $"Erreur DAQ loading task '{taskName}'");

                    if (_deferredErrors.IsCollectionMode)
                    {
                        // DAQ errors are queued with the text from GetUserFriendlyDaqError, while
                        // the general catch below queues the raw exception message.
                        _deferredErrors.AddDaqError(taskName, GetUserFriendlyDaqError(ex));
                    }
                    else if (App.ProjectHadLoadIssues)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                            $"⚠️ Task '{taskName}' invalide (projet avec problèmes) — dialog supprimé");
                    }
                    else
                    {
                        // HandleSync runs while _taskLock is still held, so whatever it does
                        // happens before another thread can enter the cache methods.
                        _exceptionHandler.HandleSync<DaqException>(ex, $"chargement task '{taskName}'");
                    }

                    // Runs after the error has been reported, leaving both cache fields null to
                    // match the null return.
                    ReleaseCurrentTaskInternal();
                    return null;
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("NIDeviceService", ex,
                        $"Erreur générale chargement task '{taskName}'");

                    if (_deferredErrors.IsCollectionMode)
                    {
                        _deferredErrors.AddDaqError(taskName, ex.Message);
                    }
                    else if (App.ProjectHadLoadIssues)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                            $"⚠️ Task '{taskName}' erreur (projet avec problèmes) — dialog supprimé");
                    }
                    else
                    {
                        _exceptionHandler.HandleSync<Exception>(ex, $"chargement task '{taskName}'");
                    }

                    ReleaseCurrentTaskInternal();
                    return null;
                }
            }
        }

        /// <summary>
        /// Same caching rules as LoadOrReuseTask, but any failure is only logged at Warning level
        /// and returned as null, with no deferred error and no handler call.
        /// </summary>
        public Task LoadOrReuseTaskSilent(string taskName, bool forceReload = false)
        {
            lock (_taskLock)
            {
                try
                {
                    if (!forceReload && _currentTask != null && _currentTaskName == taskName)
                        return _currentTask;

                    if (forceReload)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "NIDeviceService",
                            $"🔄 Force reload silent task: {taskName}");
                    }
                    ReleaseCurrentTaskInternal();

                    var t = DaqSystem.Local.LoadTask(taskName);
                    t.Control(TaskAction.Verify);

                    _currentTask = t;
                    _currentTaskName = taskName;

                    return t;
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                        $"⚠️ Task '{taskName}' non disponible: {ex.Message}");

                    ReleaseCurrentTaskInternal();
                    return null;
                }
            }
        }

        #endregion

        #region Channel Queries

        /// <summary>
        /// LoadOrReuseTask returns null on failure and ExtractChannelNames turns null into an empty
        /// list, so a missing task gives an empty list after the loader has reported the error. On
        /// success the task stays cached afterwards.
        /// </summary>
        public List<string> GetChannelNamesForTask(string taskName, bool forceReload = false)
        {
            try
            {
                Task t = LoadOrReuseTask(taskName, forceReload);
                return ExtractChannelNames(t);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("NIDeviceService", ex,
                    $"Erreur GetChannelNamesForTask '{taskName}'");
                return new List<string>();
            }
        }

        /// <summary>
        /// Same as GetChannelNamesForTask, but through the silent loader, so nothing is queued or
        /// shown.
        /// </summary>
        public List<string> GetChannelNamesForTaskSilent(string taskName, bool forceReload = false)
        {
            try
            {
                Task t = LoadOrReuseTaskSilent(taskName, forceReload);
                return ExtractChannelNames(t);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("NIDeviceService", ex,
                    $"Erreur GetChannelNamesForTaskSilent '{taskName}'");
                return new List<string>();
            }
        }

        /// <summary>
        /// Maps each AI channel's virtual name to the unit text from GetScaledUnit. Channels with
        /// an empty virtual name are skipped, unlike ExtractChannelNames, which falls back to the
        /// physical name. Keys are case-sensitive, a later channel with the same name overwrites an
        /// earlier one, and an exception mid-loop keeps the entries gathered so far.
        /// </summary>
        public Dictionary<string, string> GetChannelUnitsFromTask(Task task)
        {
            var units = new Dictionary<string, string>();
            if (task?.AIChannels == null)
                return units;

            try
            {
                foreach (AIChannel ch in task.AIChannels)
                {
                    string name = ch.VirtualName;
                    string unit = GetScaledUnit(ch);
                    if (!string.IsNullOrEmpty(name))
                        units[name] = unit;
                }
                DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                    $"✅ {units.Count} channel units extracted");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("NIDeviceService", ex, "GetChannelUnitsFromTask");
            }

            return units;
        }

        /// <summary>
        /// Names come only from AI channels; a null task or one without AI channels gives an empty
        /// list. Example: a channel with a blank virtual name and physical name Dev1/ai0
        /// contributes Dev1/ai0, and one with both blank contributes nothing.
        /// </summary>
        private List<string> ExtractChannelNames(Task task)
        {
            var channelNames = new List<string>();

            if (task?.AIChannels == null || task.AIChannels.Count == 0)
                return channelNames;

            foreach (AIChannel ch in task.AIChannels)
            {
                string name = ch.VirtualName;
                if (string.IsNullOrWhiteSpace(name))
                    name = ch.PhysicalName;

                if (!string.IsNullOrWhiteSpace(name))
                    channelNames.Add(name);
            }

            return channelNames;
        }

        #endregion

        #region Clock Configuration

        /// <summary>
        /// Sets the input buffer, configures a continuous rising-edge sample clock, then verifies.
        /// Sample or channel counts of zero or less throw ArgumentOutOfRangeException, which is not
        /// a DaqException and so passes the catch unchanged. A rate outside (0, 26666667] is
        /// replaced by 1000 Hz rather than rejected. DAQmx errors are rethrown as
        /// InvalidOperationException with the DaqException as inner exception.
        /// </summary>
        public void ConfigureTaskClock(Task task, int samplesPerChannel, int numberOfChannels,
            double sampleRate, string clockSource = "")
        {
            // Checked before the try, so a null task throws here directly and not through the
            // DaqException wrapper.
            if (task == null)
                throw new InvalidOperationException("La tâche NI-DAQmx n'est pas initialisée.");

            try
            {
                if (samplesPerChannel <= 0)
                    throw new ArgumentOutOfRangeException(nameof(samplesPerChannel));

                if (numberOfChannels <= 0)
                    throw new ArgumentOutOfRangeException(nameof(numberOfChannels));

                if (sampleRate <= 0 || sampleRate > 26666667)
                {
                    sampleRate = 1000;
                    DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                        $"Taux échantillonnage invalide, défaut: {sampleRate}Hz");
                }

                // Twice the product of samples and channels: 1000 samples per channel with 8
                // channels gives 1000 × 8 × 2 = 16000. The arithmetic is int, so callers keep the
                // product within int range.
                int inputBufferSize = samplesPerChannel * numberOfChannels * 2;
                task.Stream.Buffer.InputBufferSize = inputBufferSize;

                // A blank or whitespace-only source becomes an empty string, which the log below
                // labels Internal; any other text is passed on unchanged.
                string clockSourceToUse = string.IsNullOrWhiteSpace(clockSource)
                    ? string.Empty
                    : clockSource;

                task.Timing.ConfigureSampleClock(clockSourceToUse, sampleRate,
                    SampleClockActiveEdge.Rising,
                    SampleQuantityMode.ContinuousSamples, samplesPerChannel);

                // Runs after both the buffer and the timing are set, so DAQmx checks them together
                // before the task is used.
                task.Control(TaskAction.Verify);

                DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                    $"⏱️ Clock: Source={(string.IsNullOrEmpty(clockSourceToUse) ? "Internal" : clockSourceToUse)}, " +
                    $"Rate={sampleRate}Hz, Samples={samplesPerChannel}, " +
                    $"Channels={numberOfChannels}, Buffer={inputBufferSize}");
            }
            catch (DaqException ex)
            {
                DebugHelper.LogException("NIDeviceService", ex, "Erreur NI-DAQmx configuration horloge");
                throw new InvalidOperationException("Erreur configuration horloge DAQmx", ex);
            }
        }

        #endregion

        #region Error Handling

        /// <summary>
        /// Turns the DAQmx error codes listed here into fixed English messages; any other code
        /// gives the code plus the driver's own message. LoadOrReuseTask uses this text when
        /// queuing deferred errors.
        /// </summary>
        public string GetUserFriendlyDaqError(DaqException daqEx)
        {
            switch (daqEx.Error)
            {
                case -201003: return "The DAQ device is not connected or not recognized.";
                case -200089: return "The task is already in use.";
                case -200088: return "Task specified is invalid or does not exist.";
                case -200452: return "The device is being used by another application.";
                case -200478: return "The specified task does not exist in MAX.";
                default: return $"DAQ Error [{daqEx.Error}]: {daqEx.Message}";
            }
        }

        #endregion

        #region Hardware Enumeration

        /// <summary>
        /// Returns the physical channel or line names of one kind for a device. An unlisted
        /// NIChannelType value, a DaqException from LoadDevice and a throwing property read through
        /// GetArraySafe all give an empty list, so a missing device and a device lacking that kind
        /// look the same.
        /// </summary>
        public List<string> GetPhysicalChannels(string deviceName, NIChannelType channelType)
        {
            try
            {
                var device = DaqSystem.Local.LoadDevice(deviceName);
                switch (channelType)
                {
                    case NIChannelType.AnalogInput:
                        return GetArraySafe(() => device.AIPhysicalChannels);
                    case NIChannelType.AnalogOutput:
                        return GetArraySafe(() => device.AOPhysicalChannels);
                    case NIChannelType.DigitalInput:
                        return GetArraySafe(() => device.DILines);
                    case NIChannelType.DigitalOutput:
                        return GetArraySafe(() => device.DOLines);
                    case NIChannelType.CounterInput:
                        return GetArraySafe(() => device.CIPhysicalChannels);
                    case NIChannelType.CounterOutput:
                        return GetArraySafe(() => device.COPhysicalChannels);
                    default:
                        return new List<string>();
                }
            }
            catch (DaqException ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                    $"⚠️ Cannot get channels for {deviceName}: {ex.Message}");
                return new List<string>();
            }
        }

        /// <summary>
        /// A custom scale takes priority: its ScaledUnits text is used, and a scale that fails to
        /// load gives Unknown. Without one, the unit enum for the channel's measurement type is
        /// turned into its member name by ToString; a null channel or an unlisted type gives
        /// Unknown. Property reads other than LoadScale are not caught here; GetTaskChannels and
        /// GetChannelUnitsFromTask catch them.
        /// </summary>
        public string GetScaledUnit(AIChannel channel)
        {
            if (channel == null) return "Unknown";

            if (!string.IsNullOrEmpty(channel.CustomScaleName))
            {
                try
                {
                    var scale = DaqSystem.Local.LoadScale(channel.CustomScaleName);
                    return scale.ScaledUnits ?? "Unknown";
                }
                catch (DaqException ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, "NIDeviceService",
                        $"Error loading scale {channel.CustomScaleName}: {ex.Message}");
                    return "Unknown";
                }
            }

            switch (channel.MeasurementType)
            {
                case AIMeasurementType.Voltage: return channel.VoltageUnits.ToString();
                case AIMeasurementType.PressureBridge: return channel.PressureUnits.ToString();
                case AIMeasurementType.ForceBridge: return channel.ForceUnits.ToString();
                case AIMeasurementType.TorqueBridge: return channel.TorqueUnits.ToString();
                case AIMeasurementType.StrainGage: return channel.StrainUnits.ToString();
                case AIMeasurementType.TemperatureBuiltInSensor: return channel.TemperatureUnits.ToString();
                case AIMeasurementType.Current: return channel.CurrentUnits.ToString();
                case AIMeasurementType.AccelerationCharge: return channel.AccelerationUnits.ToString();
                case AIMeasurementType.Accelerometer: return channel.AccelerationUnits.ToString();
                case AIMeasurementType.ForceIepeSensor: return channel.ForceUnits.ToString();
                case AIMeasurementType.VelocityIepeSensor: return channel.VelocityUnits.ToString();
                case AIMeasurementType.Resistance: return channel.ResistanceUnits.ToString();
                case AIMeasurementType.FrequencyVoltage: return channel.FrequencyUnits.ToString();
                case AIMeasurementType.PositionLvdt: return channel.LvdtUnits.ToString();
                case AIMeasurementType.PositionRvdt: return channel.RvdtUnits.ToString();
                case AIMeasurementType.PositionEddyCurrentProximityProbe: return channel.EddyCurrentProximityProbeUnits.ToString();
                case AIMeasurementType.Charge: return channel.ChargeUnits.ToString();
                default: return "Unknown";
            }
        }

        #endregion

        #region Physical Channel Description (TDMS Properties)

        /// <summary>
        /// Passes a 256-character buffer to the native call and returns its contents; any
        /// exception, such as the library failing to load, gives an empty string.
        /// </summary>
        public string GetPhysicalChannelDescription(string physicalChannel)
        {
            try
            {
                var sb = new StringBuilder(256);
                DAQmxGetPhysicalChanDescription(physicalChannel, sb, 256);
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// DAQmx returns negative codes for errors and positive ones for warnings, so any code of
        /// zero or more counts as success. An exception from the call gives false.
        /// </summary>
        public bool SetPhysicalChannelDescription(string physicalChannel, string description)
        {
            try
            {
                int err = DAQmxSetPhysicalChanDescription(physicalChannel, description);
                return err >= 0;
            }
            catch { return false; }
        }

        #endregion

        #region Task Creation

        /// <summary>
        /// Builds a new task from the request with one channel per entry, verifies it, saves it to
        /// MAX and disposes the in-memory copy; later LoadTask calls find the saved definition by
        /// name. Checks run in order: a null request or blank name fails first, which keeps the
        /// later request dereferences away from null; then an empty channel list; then a
        /// case-insensitive name clash unless OverwriteIfExists is set.
        /// </summary>
        public NIOperationResult CreateAndSaveTask(NITaskCreationRequest request)
        {
            if (string.IsNullOrWhiteSpace(request?.TaskName))
                return NIOperationResult.Fail("Task name is required");

            if (request.Channels == null || request.Channels.Count == 0)
                return NIOperationResult.Fail("At least one channel is required");

            if (!request.OverwriteIfExists && GetAllTaskNames().Any(t => t.Equals(request.TaskName, StringComparison.OrdinalIgnoreCase)))
                return NIOperationResult.Fail($"Task '{request.TaskName}' already exists");

            Task task = null;

            try
            {
                task = new Task(request.TaskName);

                foreach (var ch in request.Channels)
                {
                    // A TaskType matching none of the prefixes in CreateChannelInTask adds no
                    // channel for that entry. A null TaskType throws NullReferenceException from
                    // StartsWith, which the general catch reports as an unexpected error.
                    CreateChannelInTask(task, ch.PhysicalChannel, ch.CustomName, request.TaskType);
                }

                // Runs before saving, so a configuration the hardware rejects fails as a
                // DaqException and nothing is written to MAX.
                task.Control(TaskAction.Verify);

                if (SaveTaskToMAX(task, request.TaskName))
                {
                    DebugHelper.Log(DebugLevel.Info, "NIDeviceService",
                        $"✅ Task '{request.TaskName}' created ({request.Channels.Count} channels)");
                    return NIOperationResult.Ok($"Task '{request.TaskName}' created with {request.Channels.Count} channel(s)");
                }

                // Reached when the channels were created and verified but the save step returned
                // false.
                return NIOperationResult.Fail($"Task '{request.TaskName}' created but could not be saved to MAX");
            }
            catch (DaqException ex)
            {
                return NIOperationResult.Fail($"Task creation failed: {ex.Message}", ex.Error, ex);
            }
            catch (Exception ex)
            {
                return NIOperationResult.Fail($"Unexpected error: {ex.Message}", 0, ex);
            }
            finally
            {
                // Runs on every path, including after a successful save.
                try { task?.Dispose(); } catch { }
            }
        }

        #endregion

        #region Private Helpers

        /// <summary>
        /// Callers must hold _taskLock. Dispose failures are swallowed so both fields are always
        /// cleared; with an empty cache, the call only resets the nulls.
        /// </summary>
        private void ReleaseCurrentTaskInternal()
        {
            try { _currentTask?.Dispose(); } catch { }
            _currentTask = null;
            _currentTaskName = null;
        }

        /// <summary>
        /// A null array and any exception from the getter both give an empty list.
        /// </summary>
        private List<string> GetArraySafe(Func<string[]> getter)
        {
            try
            {
                var arr = getter();
                return arr?.ToList() ?? new List<string>();
            }
            catch { return new List<string>(); }
        }

        /// <summary>
        /// Walks an untyped DAQmx channel collection and adds each converted item to results. Count
        /// is found by reflection because the collection arrives as plain IEnumerable: if Count
        /// exists and is zero the walk is skipped, and if it does not exist the foreach decides. An
        /// error on one item is logged and skipped; an error from the collection itself ends the
        /// walk but keeps the items already added.
        /// </summary>
        private void ReadChannelsSafe(
            System.Collections.IEnumerable collection,
            string typeCode,
            List<NIChannelInfo> results,
            Func<object, NIChannelInfo> converter)
        {
            try
            {
                if (collection == null) return;

                var countProp = collection.GetType().GetProperty("Count");
                if (countProp != null && (int)countProp.GetValue(collection) == 0) return;

                foreach (var item in collection)
                {
                    try
                    {
                        var info = converter(item);
                        if (info != null) results.Add(info);
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "NIDeviceService",
                            $"  {typeCode} channel read error: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Debug, "NIDeviceService",
                    $"  {typeCode} enumeration: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the enum member name of the measurement type, or Unknown if the property read
        /// throws.
        /// </summary>
        private string SafeGetMeasurementType(AIChannel ch)
        {
            try { AIMeasurementType mt = ch.MeasurementType; return mt.ToString(); }
            catch { return "Unknown"; }
        }

        /// <summary>
        /// Returns the text before the first "Mod", matched case-insensitively: Rack1Mod3 gives
        /// Rack1. A name without Mod, or one starting with Mod (index 0), gives an empty string.
        /// </summary>
        private static string ParseChassisName(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName)) return "";
            int idx = deviceName.IndexOf("Mod", StringComparison.OrdinalIgnoreCase);
            return idx > 0 ? deviceName.Substring(0, idx) : "";
        }

        /// <summary>
        /// Reads the digits right after the first "Mod": Rack1Mod12 gives 12, while Rack1Mod (no
        /// digits), Dev1 (no Mod) and a digit run too long for int give -1. Because only the first
        /// match is used, ModuleMod2 gives -1: the text after its first Mod starts with "ule".
        /// </summary>
        private static int ParseSlotNumber(string deviceName)
        {
            if (string.IsNullOrEmpty(deviceName)) return -1;
            int modIndex = deviceName.IndexOf("Mod", StringComparison.OrdinalIgnoreCase);
            if (modIndex < 0) return -1;
            string digits = new string(deviceName.Substring(modIndex + 3)
                .TakeWhile(char.IsDigit).ToArray());
            return int.TryParse(digits, out int slot) ? slot : -1;
        }

        /// <summary>
        /// Picks the channel kind by testing taskType against these prefixes in order, and creates
        /// the channel with fixed settings. Voltage: ±10 V differential. Temperature: type K
        /// thermocouple, 0 to 1000 °C, constant cold-junction value 25.0. Current: ±0.02 A
        /// differential. Digital input: one channel per line. Frequency: 1 to 100000 Hz, one
        /// counter. Count: rising edges counted upward from 0. Any other text creates nothing.
        /// </summary>
        private void CreateChannelInTask(Task task, string physChannel, string channelName, string taskType)
        {
            if (taskType.StartsWith("Analog Input - Voltage"))
            {
                task.AIChannels.CreateVoltageChannel(physChannel, channelName,
                    AITerminalConfiguration.Differential, -10.0, 10.0, AIVoltageUnits.Volts);
            }
            else if (taskType.StartsWith("Analog Input - Temperature"))
            {
                task.AIChannels.CreateThermocoupleChannel(physChannel, channelName,
                    0.0, 1000.0, AIThermocoupleType.K, AITemperatureUnits.DegreesC, 25.0);
            }
            else if (taskType.StartsWith("Analog Input - Current"))
            {
                task.AIChannels.CreateCurrentChannel(physChannel, channelName,
                    AITerminalConfiguration.Differential, -0.02, 0.02, AICurrentUnits.Amps);
            }
            else if (taskType.StartsWith("Digital Input"))
            {
                task.DIChannels.CreateChannel(physChannel, channelName,
                    ChannelLineGrouping.OneChannelForEachLine);
            }
            else if (taskType.StartsWith("Counter Input - Frequency"))
            {
                task.CIChannels.CreateFrequencyChannel(physChannel, channelName, 1.0, 100000.0,
                    CIFrequencyStartingEdge.Rising, CIFrequencyMeasurementMethod.LowFrequencyOneCounter, 0.001, 4,
                    CIFrequencyUnits.Hertz);
            }
            else if (taskType.StartsWith("Counter Input - Count"))
            {
                task.CIChannels.CreateCountEdgesChannel(physChannel, channelName,
                    CICountEdgesActiveEdge.Rising, 0, CICountEdgesCountDirection.Up);
            }
        }

        /// <summary>
        /// First looks up a public SaveTask method on Task by reflection and calls it with the
        /// name, an empty author and options 1 | 2 = 3 (overwrite plus interactive editing). If
        /// that method is absent or the call throws, it falls back to the native DAQmxSaveTask with
        /// the same arguments and the handle from GetTaskHandle. Only the native path can report
        /// failure, and a code of zero or more counts as success.
        /// </summary>
        private bool SaveTaskToMAX(Task task, string taskName)
        {
            try
            {
                var saveTaskMethod = typeof(Task).GetMethod("SaveTask");
                if (saveTaskMethod != null)
                {
                    // If Invoke throws, for example on a parameter mismatch, the empty catch below
                    // swallows it and control falls through to the native path instead of
                    // returning false.
                    saveTaskMethod.Invoke(task, new object[] { taskName, "", DAQmx_Val_Save_Overwrite | DAQmx_Val_Save_AllowInteractiveEditing });
                    return true;
                }
            }
            catch { }

            try
            {
                IntPtr handle = GetTaskHandle(task);
                uint options = DAQmx_Val_Save_Overwrite | DAQmx_Val_Save_AllowInteractiveEditing;
                int err = DAQmxSaveTask(handle, taskName, "", options);
                return err >= 0;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("NIDeviceService", ex, "SaveTaskToMAX");
                return false;
            }
        }

        /// <summary>
        /// Looks for a non-public Handle property, then a non-public taskHandle field, and casts
        /// the value to IntPtr. If neither exists it throws, which SaveTaskToMAX catches and logs
        /// as a failed save.
        /// </summary>
        private static IntPtr GetTaskHandle(Task task)
        {
            var handleProp = typeof(Task).GetProperty("Handle",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (handleProp != null)
                return (IntPtr)handleProp.GetValue(task);

            var handleField = typeof(Task).GetField("taskHandle",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            if (handleField != null)
                return (IntPtr)handleField.GetValue(task);

            throw new InvalidOperationException("Cannot access native task handle.");
        }

        #endregion
    }
}
