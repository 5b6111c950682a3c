/*
 * Backs a WPF configuration screen that scans NI-DAQmx hardware through INIDeviceService into a
 * chassis, device, channel-group and channel tree plus a flat catalog of channel mappings, and
 * lets users give channels aliases, descriptions and units that a ChannelAliasPersistenceService
 * keeps in a JSON file under the user's application-data folder. It also lists, loads, creates and
 * deletes tasks saved in NI MAX. A device scan fills _allChannelMappings, the full catalog, and
 * ChannelMappings is rebuilt from it by the tree selection, the type filter and the search text;
 * both lists hold the same item objects. Choosing a saved task loads its channels into
 * TaskChannels, from the service or, if that returns none, from registry keys, and alias edits
 * there raise HasUnsavedChanges. ApplyChangesAsync and the Apply All command write aliases back to
 * disk and, for rows marked SyncToMAX, into the physical channel description in MAX.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Win32;
using DataAcquisition.Helpers;
using DataAcquisition.Services.NI;  // ✅ สำหรับ NIDeviceInfo, NIOperationResult, INIDeviceService
using DataAcquisition.Services.Caching;         // ✅ สำหรับ IUnifiedCacheService
using DataAcquisition.Services.Dialogs;          // ✅ สำหรับ IDialogService
using System.ComponentModel;  // ✅ สำหรับ INotifyPropertyChanged, PropertyChangedEventArgs
using Brush = System.Windows.Media.Brush;
using Colors = System.Windows.Media.Colors;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace DataAcquisition.ViewModels.Configurations;

/// <summary>
/// Outside callers use the public LoadFromCache, ApplyChangesAsync, CancelChanges, Validate and
/// Cleanup methods; everything else is driven by bindings and commands. All work, including NI
/// service, registry and file access, runs synchronously on the calling thread, and each operation
/// reports its outcome only through StatusMessage and StatusColor.
/// </summary>
public class DeviceChannelManagerViewModel : BaseViewModel, IConfigurationViewModel
{
    // ─── Private fields ───────────────────────────────────────────────
    private readonly IUnifiedCacheService _unifiedCache;
    private readonly IDialogService _dialogService;
    private readonly INIDeviceService _niDeviceService;

    private string _searchFilter = string.Empty;
    private string _statusMessage = string.Empty;
    private Brush _statusColor = new SolidColorBrush(Colors.Gray);
    private bool _isBusy;
    private bool _hasSelectedDevice;
    private string _selectedDeviceName = string.Empty;
    private string _selectedDeviceProduct = string.Empty;
    private string _selectedDeviceSerial = string.Empty;
    private string _selectedDeviceIsSimulated = string.Empty;
    /// <summary>
    /// The literal "All" means no type filter; every filter method compares
    /// SelectedChannelTypeFilter against this exact string before narrowing by ChannelType.
    /// </summary>
    private string _selectedChannelTypeFilter = "All";
    /// <summary>
    /// Row highlighted in the catalog grid; SelectChannelInGrid sets it when a channel node is
    /// picked in the tree, and only when that row survived the current filters.
    /// </summary>
    private ChannelMappingItem? _selectedChannelMapping;
    private string _newTaskName = string.Empty;
    private string _selectedNewTaskType = string.Empty;
    private int _aliasedChannelCount;
    private int _totalChannelCount;
    private DateTime _lastSaveTime;
    private int _deviceCount;
    /// <summary>
    /// One store keyed by physical channel name serves both the catalog rows and the task grid, so
    /// an alias written from either side is what the other side reads on its next lookup.
    /// </summary>
    private readonly ChannelAliasPersistenceService _aliasPersistence;
    /// <summary>
    /// Full catalog from the last device scan. ChannelMappings only ever holds a filtered subset of
    /// these same objects, so editing a row in the grid edits the catalog entry itself and needs no
    /// copy back.
    /// </summary>
    private List<ChannelMappingItem> _allChannelMappings = new();
    /// <summary>
    /// Raised by alias edits in the task grid and by CSV import; cleared by every path that saves
    /// to or reloads from disk.
    /// </summary>
    private bool _hasUnsavedChanges;
    private string _selectedTaskName = string.Empty;
    private ObservableCollection<string> _savedTaskNames = new();
    private ObservableCollection<TaskChannelItem> _taskChannels = new();
    private TaskChannelItem? _selectedChannel;
    /// <summary>
    /// Null means no tree node is chosen, in which case ApplyChannelFilter filters across all
    /// devices instead of one branch.
    /// </summary>
    private DeviceTreeNode? _selectedTreeNode;
    /// <summary>
    /// Starts true because no task is loaded when the view model is built.
    /// </summary>
    private bool _isChannelListEmpty = true;

    // ─── Constructor ──────────────────────────────────────────────────
    public DeviceChannelManagerViewModel(
        IUnifiedCacheService unifiedCache,
        IDialogService dialogService,
        INIDeviceService niDeviceService)
    {
        // Each dependency is checked up front because the constructor itself calls the NI service
        // through ExecuteRefreshAll, so a missing one would otherwise fail later with a less
        // useful exception.
        _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _niDeviceService = niDeviceService ?? throw new ArgumentNullException(nameof(niDeviceService));

        // ── Init alias persistence ────────────────────────────────
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DataAcquisition");
        // The alias store lives at ApplicationData\DataAcquisition\channel_aliases.json for the
        // current user; this class only builds the path and leaves reading and writing to the
        // service.
        _aliasPersistence = new ChannelAliasPersistenceService(
            Path.Combine(appDataPath, "channel_aliases.json"));

        // ── Init Collections ──────────────────────────────────────
        DeviceTree = new ObservableCollection<DeviceTreeNode>();
        // ChannelMappings must exist before SelectedChannelTypeFilter is set below, because that
        // setter runs ApplyChannelFilter, which clears and refills this collection.
        ChannelMappings = new ObservableCollection<ChannelMappingItem>();
        // These codes are the same keys used for ChannelType on mappings, for TypeColors and
        // TypeIcons, and in channel-group NodeIds, so a new entry here only filters correctly if
        // channels are also created with that code.
        ChannelTypeFilters = new ObservableCollection<string>(
            new[] { "All", "AI", "AO", "DI", "DO", "CI", "CO" });
        SelectedChannelTypeFilter = "All";

        // ── Init Task Commands ────────────────────────────────────
        SavedTaskNames = new ObservableCollection<string>();
        // Replaces the instance created by the field initializer; OnSelectedTaskChanged and
        // Cleanup detach handlers from whatever collection is current, so items from the discarded
        // one never had any.
        TaskChannels = new ObservableCollection<TaskChannelItem>();
        // Every entry starts with a prefix that GetChannelTypeFromTaskType recognizes, which is
        // how ExecuteCreateTask turns the chosen label into a channel type code, e.g. "Counter
        // Input - Count Edges" gives "CI".
        TaskTypes = new ObservableCollection<string>(new[]
    {
            "Analog Input - Voltage",
            "Analog Input - Temperature (TC)",
            "Analog Input - Current",
            "Digital Input",
            "Counter Input - Frequency",
            "Counter Input - Count Edges"
        });
        // Picks the first label starting with "Analog Input", which is "Analog Input - Voltage",
        // so a default type is in place before the user chooses one.
        SelectedNewTaskType = TaskTypes.FirstOrDefault(m => m.StartsWith("Analog Input"));
        NewTaskName = "";

        // ── Init Status ──────────────────────────────────────────
        StatusMessage = "Ready";
        StatusColor = new SolidColorBrush(Colors.Gray);

        // ── Init Commands ─────────────────────────────────────────
        RefreshDevicesCommand = new RelayCommand(ExecuteRefreshDevices);
        // Self-test and reset are enabled only once a device or chassis has been selected, either
        // automatically during the first scan or through the tree.
        SelfTestSelectedDeviceCommand = new RelayCommand(ExecuteSelfTest, () => HasSelectedDevice);
        ResetSelectedDeviceCommand = new RelayCommand(ExecuteResetDevice, () => HasSelectedDevice);
        ApplyAllAliasesCommand = new RelayCommand(ExecuteApplyAllAliases);
        ExportAliasesCommand = new RelayCommand(ExecuteExportAliases);
        ImportAliasesCommand = new RelayCommand(ExecuteImportAliases);
        ClearAllAliasesCommand = new RelayCommand(ExecuteClearAllAliases);
        // Both task-from-selection commands require a non-blank NewTaskName; the channel choice
        // itself is checked inside the execute methods, which report an empty selection in the
        // status bar instead.
        CreateTaskFromSelectedCommand = new RelayCommand(
            ExecuteCreateTaskFromSelected,
            () => !string.IsNullOrWhiteSpace(NewTaskName));
        SaveTaskToMAXCommand = new RelayCommand(
            ExecuteSaveTaskToMAX,
            () => !string.IsNullOrWhiteSpace(NewTaskName));
        RefreshAllCommand = new RelayCommand(ExecuteRefreshAll);
        RefreshSavedTasksCommand = new RelayCommand(ExecuteRefreshSavedTasks);
        DeleteSelectedTaskCommand = new RelayCommand(
            ExecuteDeleteSelectedTask,
            () => !string.IsNullOrWhiteSpace(SelectedTaskName));
        // Creating a task by type needs both a name and a type, and ExecuteCreateTask repeats
        // these checks in case it is run without going through CanExecute.
        CreateTaskCommand = new RelayCommand(
            ExecuteCreateTask,
            () => !string.IsNullOrWhiteSpace(NewTaskName) && !string.IsNullOrWhiteSpace(SelectedNewTaskType));

        // After this log call the constructor ends by running ExecuteRefreshAll, so building the
        // view model already performs a full device scan and a saved-task lookup against the NI
        // service.
        DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
            "✅ DeviceChannelManagerViewModel initialized (via INIDeviceService)", ".ctor", 478);

        // ✅ Auto-load all NI data on startup
        ExecuteRefreshAll();
    }

    // ═══════════════════════════════════════════════════════════════
    // ✅ Task Operations (NI MAX)
    // ═══════════════════════════════════════════════════════════════

    private void ExecuteRefreshAll()
    {
        // Devices are scanned before tasks are listed, so the status bar ends with the saved-task
        // message, and the catalog is filled before any task creation relies on it.
        ExecuteRefreshDevices();
        ExecuteRefreshSavedTasks();
    }

    /// <summary>
    /// Rebuilds SavedTaskNames from the NI service and drops the current task selection if that
    /// task no longer exists, which in turn empties the task channel grid.
    /// </summary>
    private void ExecuteRefreshSavedTasks()
    {
        try
        {
            // Cleared before the service call, so if the call throws the list stays empty rather
            // than showing stale names next to the error message.
            SavedTaskNames.Clear();
            var taskNames = _niDeviceService.GetAllTaskNames();

            // A null result and an empty list are treated alike and shown as a warning, not an
            // error.
            if (taskNames != null && taskNames.Count > 0)
            {
                foreach (var name in taskNames)
                {
                    SavedTaskNames.Add(name);
                }

                DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                    $"✅ Found {taskNames.Count} saved task(s) in NI MAX", nameof(ExecuteRefreshSavedTasks), 510);

                StatusMessage = $"Found {taskNames.Count} saved task(s).";
                StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                StatusMessage = "No saved tasks found in NI MAX.";
                StatusColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            }

            // ถ้ามี task เดิมอยู่ แต่หลัง refresh task นั้นถูกลบ → เคลียร์ selection
            if (!string.IsNullOrEmpty(SelectedTaskName) && !SavedTaskNames.Contains(SelectedTaskName))
            {
                // Goes through the SelectedTaskName setter, which on a change runs
                // OnSelectedTaskChanged with null and so clears TaskChannels and recomputes
                // counts.
                SelectedTaskName = null;
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Error loading tasks: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            DebugHelper.LogException("DeviceChannelManager", ex, "RefreshSavedTasks");
        }
    }

    /// <summary>
    /// Runs from the SelectedTaskName setter. It empties the task grid, then fills it from the
    /// service's channel list or, if that is null or empty, from the registry, and finishes by
    /// updating counts and the status. IsBusy is set only after the empty-name early return, and
    /// the finally block always clears it.
    /// </summary>
    private void OnSelectedTaskChanged(string taskName)
    {
        if (TaskChannels != null)
        {
            foreach (var ch in TaskChannels)
            {
                // Handlers are detached before the items are dropped so that edits on old items
                // can no longer raise HasUnsavedChanges for a task that is not shown.
                ch.PropertyChanged -= OnTaskChannelPropertyChanged;
            }
        }

        TaskChannels.Clear();

        // A null or blank name (for example after a delete) leaves the grid empty and falls back
        // to catalog counts in UpdateCounts.
        if (string.IsNullOrWhiteSpace(taskName))
        {
            IsChannelListEmpty = true;
            UpdateCounts();
            return;
        }

        IsBusy = true;
        StatusMessage = $"Loading channels for task '{taskName}'...";
        StatusColor = new SolidColorBrush(Color.FromRgb(2, 136, 209));

        try
        {
            var channelInfos = _niDeviceService.GetTaskChannels(taskName);

            if (channelInfos != null && channelInfos.Count > 0)
            {
                foreach (var info in channelInfos)
                {
                    // Null physical or virtual names become empty strings so that
                    // AddTaskChannelItem can compare them without null checks.
                    AddTaskChannelItem(info.PhysicalName ?? "", info.VirtualName ?? "");
                }
            }
            else
            {
                // Fallback: ลองอ่านจาก registry ตรง
                DebugHelper.Log(DebugLevel.Warning, "DeviceChannelManager",
                    "⚠️ Service returned no channels. Trying registry fallback...",
                    nameof(OnSelectedTaskChanged), 578);
                // The registry fallback adds directly into TaskChannels; whether it found anything
                // is judged afterwards only by TaskChannels.Count.
                LoadChannelsFromRegistry(taskName);
            }

            // Set from the final count, so the flag is correct whether channels came from the
            // service, from the registry, or from nowhere.
            IsChannelListEmpty = TaskChannels.Count == 0;
            UpdateCounts();

            // Update status
            if (TaskChannels.Count > 0)
            {
                StatusMessage = $"Task '{taskName}': {TaskChannels.Count} channel(s) loaded.";
                StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                StatusMessage = $"Task '{taskName}' has no channels or could not be read.";
                StatusColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            }

            DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                $"✅ Loaded {TaskChannels.Count} channels from task '{taskName}'",
                nameof(OnSelectedTaskChanged), 597);
        }
        catch (Exception ex)
        {
            // On an exception the grid may already hold some channels, but the empty flag is
            // forced to true and counts are not recomputed on this path.
            IsChannelListEmpty = true;
            StatusMessage = $"✗ Error loading task '{taskName}': {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            DebugHelper.LogException("DeviceChannelManager", ex, $"LoadTask '{taskName}'");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Tries up to six locations, LocalMachine before CurrentUser and the three paths in the order
    /// listed, stopping at the first location where TryLoadTaskFromRegistryPath added channels. An
    /// exception at one location, such as a denied key, is logged at Debug level and the next
    /// location is tried; if none works only a warning is logged.
    /// </summary>
    private void LoadChannelsFromRegistry(string taskName)
    {
        var paths = new[]
        {
        @"SYSTEM\CurrentControlSet\Services\niDAQmx\Tasks",
        @"SOFTWARE\National Instruments\NI-DAQmx\Tasks",
        @"SOFTWARE\National Instruments\NI-DAQ\Tasks"
    };

        var hives = new[] { Registry.LocalMachine, Registry.CurrentUser };
        foreach (var hive in hives)
        {
            foreach (var path in paths)
            {
                try
                {
                    if (TryLoadTaskFromRegistryPath(hive, path, taskName))
                    {
                        DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                            $"✅ Loaded task '{taskName}' from registry: {hive.Name}\\{path}",
                            nameof(LoadChannelsFromRegistry), 639);
                        return;
                    }
                }
                catch (Exception regEx)
                {
                    DebugHelper.Log(DebugLevel.Debug, "DeviceChannelManager",
                        $"Registry path {path} failed: {regEx.Message}",
                        nameof(LoadChannelsFromRegistry), 646);
                }
            }
        }

        DebugHelper.Log(DebugLevel.Warning, "DeviceChannelManager",
            $"⚠️ Could not load channels for task '{taskName}' from any source",
            nameof(LoadChannelsFromRegistry), 652);
    }

    /// <summary>
    /// Reads one task key with three strategies in turn: a Channels subkey with one subkey per
    /// channel, then a comma- or semicolon-separated list value, then any value that looks like a
    /// physical channel. It relies on TaskChannels being empty on entry, because each strategy
    /// decides success by TaskChannels.Count and returns as soon as it is positive.
    /// </summary>
    private bool TryLoadTaskFromRegistryPath(RegistryKey hive, string basePath, string taskName)
    {
        var fullPath = $@"{basePath}\{taskName}";

        // Opened read-only; a missing task key yields null and the method reports failure without
        // trying any strategy.
        using var taskKey = hive.OpenSubKey(fullPath, writable: false);

        if (taskKey == null)
            return false;

        // ═══ วิธีที่ 1: Channels subfolder ═══
        using (var channelsKey = taskKey.OpenSubKey("Channels"))
        {
            if (channelsKey != null)
            {
                // Each subkey name is used as the virtual name, e.g. subkey "Pressure" holding
                // ChanPhysicalName "Dev1/ai0" adds a row with physical "Dev1/ai0" and virtual
                // "Pressure"; subkeys without any of the three value names are skipped.
                foreach (var chanName in channelsKey.GetSubKeyNames())
                {
                    using var chanKey = channelsKey.OpenSubKey(chanName);
                    if (chanKey == null) continue;

                    // The three value names are tried in this order and the first one present
                    // wins; a channel with none of them gets an empty string and is not added.
                    var physName = chanKey.GetValue("ChanPhysicalName")?.ToString()
                                ?? chanKey.GetValue("PhysicalName")?.ToString()
                                ?? chanKey.GetValue("PhysChanName")?.ToString()
                                ?? "";

                    if (!string.IsNullOrEmpty(physName))
                    {
                        AddTaskChannelItem(physName, chanName);
                    }
                }
                // If the subkey existed but no channel in it had a physical name, nothing was
                // added and the list-value strategy runs next.
                if (TaskChannels.Count > 0)
                    return true;
            }
        }

        // ═══ วิธีที่ 2: อ่าน string ที่คั่นด้วย comma/semicolon ═══
        var channelsList = taskKey.GetValue("Channels")?.ToString()
                        ?? taskKey.GetValue("ChanNames")?.ToString()
                        ?? taskKey.GetValue("ChannelList")?.ToString();

        // Example: "ai0, ai1;ai2" splits into three entries after trimming; empty pieces between
        // separators are dropped by RemoveEmptyEntries.
        if (!string.IsNullOrEmpty(channelsList))
        {
            var channels = channelsList.Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries);

            foreach (var chan in channels)
            {
                var trimmed = chan.Trim();
                if (string.IsNullOrEmpty(trimmed)) continue;

                // Looks for a per-channel subkey under the same hive and path; if none gives a
                // physical name, the listed name is used as both physical and virtual name, which
                // AddTaskChannelItem then shows without an alias unless one is stored for that
                // name.
                var physName = GetPhysicalNameFromRegistry(hive, basePath, taskName, trimmed);
                AddTaskChannelItem(!string.IsNullOrEmpty(physName) ? physName : trimmed, trimmed);
            }
            if (TaskChannels.Count > 0)
                return true;
        }

        // ═══ วิธีที่ 3: Value names ตรง ๆ ═══
        var valueNames = taskKey.GetValueNames();
        // Last resort: every value on the task key whose data passes IsPhysicalChannelPattern
        // becomes a channel, named after its value name with any numeric suffix removed.
        foreach (var valueName in valueNames)
        {
            var val = taskKey.GetValue(valueName)?.ToString() ?? "";

            if (IsPhysicalChannelPattern(val))
            {
                // ExtractVirtualNameFromValueName returns null only for an empty value name, in
                // which case the physical name doubles as the virtual name.
                var channelAlias = ExtractVirtualNameFromValueName(valueName);
                AddTaskChannelItem(val, channelAlias ?? val);
            }
        }

        // Unlike the first two strategies, this result is returned even when nothing was added, so
        // the caller moves on to the next location.
        return TaskChannels.Count > 0;
    }

    /// <summary>
    /// Reads Channels\&lt;channelName&gt; under the task key and returns the first of the three
    /// physical-name values found, or null when the key is missing or any registry exception
    /// occurs.
    /// </summary>
    private string? GetPhysicalNameFromRegistry(RegistryKey hive, string basePath,
                                                 string taskName, string channelName)
    {
        var path = $@"{basePath}\{taskName}\Channels\{channelName}";
        try
        {
            using var chanKey = hive.OpenSubKey(path);
            if (chanKey == null) return null;

            return chanKey.GetValue("ChanPhysicalName")?.ToString()
                ?? chanKey.GetValue("PhysicalName")?.ToString()
                ?? chanKey.GetValue("PhysChanName")?.ToString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A value counts as a physical channel if it contains one of the listed fragments and has no
    /// space or backslash. Examples: "Dev1/ai0" and "Dev1/port0/line1" pass, "Dev1/ai0 x" and
    /// "C:\x/ai" fail. The checks are case-sensitive, so "Dev1/AI0" fails.
    /// </summary>
    private bool IsPhysicalChannelPattern(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;

        if (value.Contains("/ai") || value.Contains("/ao") ||
            value.Contains("/port") || value.Contains("/ctr") ||
            value.Contains("/line"))
        {
            if (!value.Contains(" ") && !value.Contains(@"\"))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Removes a trailing underscore followed by an integer. Examples: "Temp_3" gives "Temp",
    /// "Temp_x" and "Temp" are returned unchanged, and "_3" is returned unchanged because the
    /// underscore must be past the first character.
    /// </summary>
    private string? ExtractVirtualNameFromValueName(string? valueName)
    {
        if (string.IsNullOrEmpty(valueName))
            return null;

        var lastUnderscore = valueName.LastIndexOf('_');
        if (lastUnderscore > 0 && int.TryParse(valueName.Substring(lastUnderscore + 1), out _))
        {
            return valueName.Substring(0, lastUnderscore);
        }

        return valueName;
    }

    /// <summary>
    /// Picks the alias shown for a task channel: a non-blank alias stored for the physical name
    /// wins, otherwise the task's virtual name if it differs from the physical name ignoring case,
    /// otherwise empty. Example: physical "Dev1/ai0" with virtual "dev1/AI0" and nothing stored
    /// gives no alias, while virtual "Pressure" gives "Pressure".
    /// </summary>
    private void AddTaskChannelItem(string physicalName, string virtualName)
    {
        var alias = _aliasPersistence.GetAlias(physicalName);
        string displayAlias = "";
        if (alias != null && !string.IsNullOrWhiteSpace(alias.Alias))
            displayAlias = alias.Alias;
        else if (!string.IsNullOrWhiteSpace(virtualName) &&
                 !virtualName.Equals(physicalName, StringComparison.OrdinalIgnoreCase))
            displayAlias = virtualName;

        var item = new TaskChannelItem
        {
            PhysicalChannel = physicalName,
            VirtualName = virtualName,
            Alias = displayAlias
        };
        // The handler is attached after the initializer has set Alias, so loading a channel never
        // marks the screen as having unsaved changes; only later edits do.
        item.PropertyChanged += OnTaskChannelPropertyChanged;
        TaskChannels.Add(item);
    }

    /// <summary>
    /// Only Alias edits count; changes to other properties of a task channel neither mark the
    /// screen dirty nor recount aliases.
    /// </summary>
    private void OnTaskChannelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TaskChannelItem.Alias))
        {
            HasUnsavedChanges = true;
            UpdateCounts();
        }
    }

    /// <summary>
    /// Deletes the selected task from NI MAX after a confirmation, then clears the selection and
    /// grid and reloads the task list; a failed delete only changes the status.
    /// </summary>
    private void ExecuteDeleteSelectedTask()
    {
        if (string.IsNullOrWhiteSpace(SelectedTaskName)) return;

        if (!_dialogService.ShowConfirm(
            $"Delete task '{SelectedTaskName}' from NI MAX?\nThis cannot be undone.",
            "Delete Task"))
            return;

        IsBusy = true;
        StatusMessage = $"Deleting task '{SelectedTaskName}'...";

        try
        {
            var result = _niDeviceService.DeleteTask(SelectedTaskName);
            if (result.Success)
            {
                // The name is captured first because setting SelectedTaskName to null below also
                // empties it, and the final status message still needs it.
                var deletedName = SelectedTaskName;
                SelectedTaskName = null;
                TaskChannels.Clear();
                IsChannelListEmpty = true;
                // The refresh writes its own status first; the success message set right after it
                // is the one left on screen.
                ExecuteRefreshSavedTasks();

                StatusMessage = $"✓ Task '{deletedName}' deleted.";
                StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                    $"✅ Deleted task '{deletedName}'", nameof(ExecuteDeleteSelectedTask), 843);
            }
            else
            {
                StatusMessage = $"✗ Delete failed: {result.Message}";
                StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Delete failed: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            DebugHelper.LogException("DeviceChannelManager", ex, "DeleteTask");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Builds a new task from every catalog channel of the type implied by SelectedNewTaskType,
    /// limited to the selected device when one is set, and asks NI MAX to create and save it. An
    /// existing name needs the user's consent, which is passed on as OverwriteIfExists.
    /// </summary>
    private void ExecuteCreateTask()
    {
        if (string.IsNullOrWhiteSpace(NewTaskName))
        {
            StatusMessage = "⚠ Please enter a task name.";
            StatusColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedNewTaskType))
        {
            StatusMessage = "⚠ Please select a task type.";
            StatusColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            return;
        }

        // ถ้า task ชื่อนี้มีอยู่แล้ว → confirm overwrite
        bool overwrite = false;
        // The name check is an exact, case-sensitive match against the list from the last refresh.
        var existingTasks = SavedTaskNames.ToList();
        if (existingTasks.Contains(NewTaskName))
        {
            overwrite = _dialogService.ShowConfirm(
                $"Task '{NewTaskName}' already exists.\nOverwrite?",
                "Task Exists");
            if (!overwrite) return;
        }

        IsBusy = true;
        StatusMessage = $"Creating task '{NewTaskName}'...";
        StatusColor = new SolidColorBrush(Color.FromRgb(2, 136, 209));

        try
        {
            // Maps the chosen label to a channel code, e.g. "Analog Input - Current" gives "AI",
            // so every AI channel qualifies whatever the measurement.
            var requiredType = GetChannelTypeFromTaskType(SelectedNewTaskType);

            IEnumerable<ChannelMappingItem> candidates = _allChannelMappings
                .Where(c => c.ChannelType.Equals(requiredType, StringComparison.OrdinalIgnoreCase));

            // ✅ ใช้ device ที่เลือกจาก left panel
            if (HasSelectedDevice && !string.IsNullOrEmpty(SelectedDeviceName))
            {
                // When the current selection is a chassis, SelectedDeviceName holds the chassis
                // name, so only mappings whose DeviceName equals that name remain.
                candidates = candidates
                    .Where(c => c.DeviceName.Equals(SelectedDeviceName,
                        StringComparison.OrdinalIgnoreCase));
            }

            // Materialized once so the emptiness check, the request and the channel count in the
            // status all use the same list.
            var availableChannels = candidates.ToList();

            if (!availableChannels.Any())
            {
                StatusMessage = $"⚠ No {requiredType} channels found on device '{SelectedDeviceName}'.";
                StatusColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                IsBusy = false;
                return;
            }

            // ✅ สร้าง request สำหรับ NI Service
            var request = new DataAcquisition.Services.NI.NITaskCreationRequest
            {
                TaskName = NewTaskName,
                TaskType = SelectedNewTaskType,
                OverwriteIfExists = overwrite,
                Channels = availableChannels.Select(ch => new DataAcquisition.Services.NI.NITaskChannelRequest
                {
                    PhysicalChannel = ch.PhysicalChannel,
                    CustomName = ch.HasAlias ? ch.Alias : ""
                }).ToList()
            };

            // Each channel's alias, when it has one, becomes the task's custom channel name.
            var result = _niDeviceService.CreateAndSaveTask(request);
            if (result.Success)
            {
                StatusMessage = $"✓ Task '{NewTaskName}' created ({availableChannels.Count} channels).";
                StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                // Refreshing and then selecting the new task loads its channels into the grid; the
                // status text on screen ends as the one written by that load, replacing the
                // creation message.
                ExecuteRefreshSavedTasks();
                SelectedTaskName = NewTaskName;

                DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                    $"✅ Created task '{NewTaskName}' with {availableChannels.Count} channels",
                    nameof(ExecuteCreateTask), 943);
            }
            else
            {
                StatusMessage = $"✗ {result.Message}";
                StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Unexpected error: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            DebugHelper.LogException("DeviceChannelManager", ex, "CreateTask");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns the channel code for a task type label by prefix, e.g. "Digital Input" gives "DI"; a
    /// null, empty or unrecognized label gives "AI".
    /// </summary>
    private string GetChannelTypeFromTaskType(string taskType)
    {
        if (string.IsNullOrEmpty(taskType)) return "AI";

        if (taskType.StartsWith("Analog Input")) return "AI";
        if (taskType.StartsWith("Analog Output")) return "AO";
        if (taskType.StartsWith("Digital Input")) return "DI";
        if (taskType.StartsWith("Digital Output")) return "DO";
        if (taskType.StartsWith("Counter Input")) return "CI";
        if (taskType.StartsWith("Counter Output")) return "CO";

        return "AI";
    }

    /// <summary>
    /// Only this class sets the flag; the setter is private so outside code can read it but must go
    /// through apply, load or cancel to change it.
    /// </summary>
    public bool HasUnsavedChanges
    {
        get => _hasUnsavedChanges;
        private set => SetProperty(ref _hasUnsavedChanges, value);
    }

    // ═══════════════════════════════════════════════════════════════
    // ✅ Public Members — Core methods for main workspace to call
    // ═══════════════════════════════════════════════════════════════

    /// <summary>
    /// โหลด alias ที่บันทึกไว้จากดิสก์กลับมาใส่ใน channel mappings
    /// </summary>
    public void LoadFromCache()
    {
        DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
            "🔄 LoadFromCache — Reloading aliases from disk", nameof(LoadFromCache), 990);

        // Load runs before the loop so that the GetAlias lookups below see what it read.
        _aliasPersistence.Load();

        // Update local mappings with latest saved aliases
        foreach (var item in _allChannelMappings)
        {
            // A row with a stored entry takes its alias, description and unit, with nulls turned
            // into empty strings; a row with no stored entry is blanked, so any unsaved catalog
            // edit is discarded. TaskChannels and the tree display are not touched here.
            var alias = _aliasPersistence.GetAlias(item.PhysicalChannel);
            if (alias != null)
            {
                item.Alias = alias.Alias ?? "";
                item.Description = alias.Description ?? "";
                item.Unit = alias.Unit ?? "";
            }
            else
            {
                item.Alias = "";
                item.Description = "";
                item.Unit = "";
            }
        }

        // Update counts
        UpdateCounts();
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// บันทึก alias ที่เปลี่ยนแปลง และ sync ไปที่ MAX ถ้าจำเป็น
    /// </summary>
    public Task<bool> ApplyChangesAsync()
    {
        // Everything runs synchronously and a completed task is returned, true on success and
        // false after any exception, so awaiting it never yields to other work.
        try
        {
            DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                "═══ ApplyChangesAsync START ═══", nameof(ApplyChangesAsync), 1016);

            int savedCount = 0;
            int syncedCount = 0;

            // Task-grid aliases are written first with an empty description and unit. The
            // device-catalog loop below then writes the same physical channel again when it
            // appears there, so catalog values win for shared channels; an alias changed in the
            // task grid is first carried into the catalog row.
            if (TaskChannels != null && TaskChannels.Count > 0)
            {
                foreach (var taskCh in TaskChannels)
                {
                    // A task channel with no alias removes any stored alias for its physical name,
                    // provided that name is not blank.
                    if (taskCh.HasAlias)
                    {
                        var catalogItem = _allChannelMappings.FirstOrDefault(m =>
                            string.Equals(m.PhysicalChannel, taskCh.PhysicalChannel, StringComparison.OrdinalIgnoreCase));
                        // The alias is copied into the catalog row only when it differs from the
                        // stored alias read before this write, so an unchanged task alias never
                        // overwrites a catalog edit.
                        if (catalogItem != null && taskCh.Alias != _aliasPersistence.GetAlias(taskCh.PhysicalChannel)?.Alias)
                            catalogItem.Alias = taskCh.Alias;
                        _aliasPersistence.SetAlias(taskCh.PhysicalChannel, taskCh.Alias, "", "");
                        savedCount++;
                    }
                    else if (!string.IsNullOrWhiteSpace(taskCh.PhysicalChannel))
                    {
                        // A channel appearing in both the task grid and the catalog adds two to
                        // savedCount, once in each loop.
                        _aliasPersistence.Remove(taskCh.PhysicalChannel);
                    }
                }

                // ✅ Update virtual names ใน task ที่เลือกอยู่
                if (!string.IsNullOrWhiteSpace(SelectedTaskName)
                    && UpdateTaskVirtualNames(SelectedTaskName))
                {
                    DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                        $"✅ Updated virtual names in task '{SelectedTaskName}'", nameof(ApplyChangesAsync), 1046);
                }
            }

            // Same rule as in ExecuteApplyAllAliases: an aliased row is stored, an unaliased one
            // is removed from the store.
            foreach (var item in _allChannelMappings)
            {
                if (item.HasAlias)
                {
                    _aliasPersistence.SetAlias(item.PhysicalChannel, item.Alias, item.Description, item.Unit);
                    savedCount++;

                    // Sync to MAX
                    if (item.SyncToMAX)
                    {
                        // Example: alias "Inlet" with description "Pressure" is written to MAX as
                        // "Inlet — Pressure"; with a blank description only "Inlet" is written.
                        // Failed writes are not counted.
                        var desc = string.IsNullOrWhiteSpace(item.Description)
                            ? item.Alias
                            : $"{item.Alias} — {item.Description}";
                        bool set = _niDeviceService.SetPhysicalChannelDescription(item.PhysicalChannel, desc);
                        if (set) syncedCount++;
                    }
                }
                else
                {
                    _aliasPersistence.Remove(item.PhysicalChannel);
                }
            }

            // Save happens once after both loops, so an exception earlier leaves the file
            // unwritten while the in-memory store already holds the changes made so far.
            _aliasPersistence.Save();
            LastSaveTime = DateTime.Now;

            // ✅ Update tree display ให้ reflect alias ที่เพิ่งเปลี่ยน (เหมือน ExecuteApplyAllAliases)
            RefreshTreeAliases();
            // Tree labels are refreshed just before this so channel nodes show the new aliases,
            // and counts follow the task grid or the catalog as UpdateCounts decides.
            UpdateCounts();
            HasUnsavedChanges = false;

            StatusMessage = $"✓ {savedCount} alias(es) applied, {syncedCount} synced to MAX";
            StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));

            DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                $"✅ Applied: {savedCount} aliases, {syncedCount} to MAX",
                nameof(ApplyChangesAsync), 1091);

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("DeviceChannelManager", ex, "ApplyChangesAsync");
            StatusMessage = $"✗ Apply error: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// อัปเดต virtual names ใน task ให้ตรงกับ alias ปัจจุบัน
    /// </summary>
    private bool UpdateTaskVirtualNames(string taskName)
    {
        // Rewrites a task in NI MAX so its channel names follow the current aliases. It reads the
        // task's channels, deletes the task, then creates it again under the same name with
        // OverwriteIfExists set. Returns true only when the recreation succeeded.
        try
        {
            // 1. ดึง channels จาก task เดิม
            var channelInfos = _niDeviceService.GetTaskChannels(taskName);
            // Nothing has been changed yet at this point, so returning here leaves the existing
            // task as it was.
            if (channelInfos == null || channelInfos.Count == 0)
            {
                DebugHelper.Log(DebugLevel.Warning, "DeviceChannelManager",
                    $"⚠️ No channels found in task '{taskName}' — cannot update",
                    nameof(UpdateTaskVirtualNames), 1119);
                return false;
            }

            // 2. ลบ task เดิม
            var deleteResult = _niDeviceService.DeleteTask(taskName);
            // A failed delete also leaves the task in place; the new request is never built.
            if (!deleteResult.Success)
            {
                DebugHelper.Log(DebugLevel.Warning, "DeviceChannelManager",
                    $"⚠️ Could not delete old task: {deleteResult.Message}",
                    nameof(UpdateTaskVirtualNames), 1128);
                return false;
            }

            // 3. รวบรวม channels พร้อม virtual names ใหม่
            var requestChannels = new List<NITaskChannelRequest>();
            // Channels keep the order the service returned them in.
            foreach (var ch in channelInfos)
            {
                // หา alias ใน TaskChannels UI ก่อน แล้ว fallback ไปที่ virtual name เดิมของ task
                var taskItem = TaskChannels?.FirstOrDefault(tc =>
                    tc.PhysicalChannel.Equals(ch.PhysicalName, StringComparison.OrdinalIgnoreCase));

                string customName = "";
                // Name choice per channel: a grid alias first, otherwise the task's existing
                // virtual name when it differs from the physical name, otherwise empty. Example:
                // physical "Dev1/ai1", no grid alias, virtual "Flow" gives "Flow".
                if (taskItem != null && taskItem.HasAlias)
                {
                    // ✅ แหล่งข้อมูลหลัก: alias ใน TaskChannels UI
                    customName = taskItem.Alias;
                }
                else if (!string.IsNullOrWhiteSpace(ch.VirtualName) &&
                         !ch.VirtualName.Equals(ch.PhysicalName, StringComparison.OrdinalIgnoreCase))
                {
                    // fallback: อ่าน virtual name จาก NI MAX task
                    customName = ch.VirtualName;
                }

                requestChannels.Add(new NITaskChannelRequest
                {
                    PhysicalChannel = ch.PhysicalName,
                    CustomName = customName
                });
            }

            // 4. สร้าง task ใหม่
            var taskType = DetermineTaskType(channelInfos[0].ChannelType, channelInfos[0].MeasurementType);

            // The task type is taken from the first channel only, via DetermineTaskType, so a task
            // mixing types is recreated with that first channel's type.
            var request = new NITaskCreationRequest
            {
                TaskName = taskName,
                TaskType = taskType,
                OverwriteIfExists = true,
                Channels = requestChannels
            };

            // On failure the code below retries with the task's original channel names and ignores
            // the outcome of that retry.
            var createResult = _niDeviceService.CreateAndSaveTask(request);

            if (createResult.Success)
            {
                DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                    $"✅ Task '{taskName}' recreated with updated virtual names", nameof(UpdateTaskVirtualNames), 1178);
                return true;
            }

            DebugHelper.Log(DebugLevel.Warning, "DeviceChannelManager",
                $"⚠️ Task recreation failed: {createResult.Message}", nameof(UpdateTaskVirtualNames), 1184);
            // The old task was deleted above, so it is saved again with its own channel names.
            request.Channels = channelInfos.Select(ch => new NITaskChannelRequest
            {
                PhysicalChannel = ch.PhysicalName,
                CustomName = string.IsNullOrWhiteSpace(ch.VirtualName) ||
                             ch.VirtualName.Equals(ch.PhysicalName, StringComparison.OrdinalIgnoreCase) ? "" : ch.VirtualName
            }).ToList();
            _niDeviceService.CreateAndSaveTask(request);
            return false;
        }
        catch (Exception ex)
        {
            DebugHelper.LogException("DeviceChannelManager", ex, $"UpdateTaskVirtualNames '{taskName}'");
            return false;
        }
    }

    /// <summary>
    /// Turns a channel type and measurement type read from a saved task into a task type label for
    /// recreation. Null or empty channel type, and any unknown code, give "Analog Input - Voltage";
    /// the code is compared in upper case, so "ai" matches "AI".
    /// </summary>
    private string DetermineTaskType(string channelType, string measurementType)
    {
        if (string.IsNullOrEmpty(channelType))
            return "Analog Input - Voltage";

        switch (channelType.ToUpper())
        {
            case "AI":
                // Example: measurement "Thermocouple" contains "Thermo" and gives the temperature
                // label; "Current" gives the current label; anything else on AI is voltage. The
                // temperature test comes first, so a value containing both words is treated as
                // temperature.
                if (!string.IsNullOrEmpty(measurementType) &&
                    (measurementType.IndexOf("Temp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     measurementType.IndexOf("Thermo", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return "Analog Input - Temperature (TC)";
                }
                else if (!string.IsNullOrEmpty(measurementType) &&
                         measurementType.IndexOf("Current", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Analog Input - Current";
                }
                return "Analog Input - Voltage";

            case "AO":
                return "Analog Output - Voltage";
            case "DI":
                return "Digital Input";
            case "DO":
                return "Digital Output";
            case "CI":
                // Counter types always map to the frequency variant, whatever counter measurement
                // the task used.
                return "Counter Input - Frequency";
            case "CO":
                return "Counter Output - Frequency";
            default:
                return "Analog Input - Voltage";
        }
    }

    /// <summary>
    /// ยกเลิกการเปลี่ยนแปลงที่ยังไม่บันทึก — โหลดค่าเดิมกลับมา
    /// </summary>
    public void CancelChanges()
    {
        // LoadFromCache already clears HasUnsavedChanges, so the assignment after it only repeats
        // that state.
        DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager", "↩️ CancelChanges", nameof(CancelChanges), 1227);
        LoadFromCache();
        HasUnsavedChanges = false;
    }

    /// <summary>
    /// ตรวจสอบความถูกต้องของการตั้งค่าก่อน Apply
    /// </summary>
    public bool Validate()
    {
        // Check for invalid alias characters
        foreach (var item in _allChannelMappings)
        {
            if (item.HasAlias)
            {
                // Example: an alias "ai0/out" is rejected because of the slash, while "Inlet-1"
                // passes.
                char[] invalidChars = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };
                if (item.Alias.IndexOfAny(invalidChars) >= 0)
                {
                    StatusMessage = $"✗ Invalid characters in alias for {item.PhysicalChannel}";
                    StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    return false;
                }
            }
        }

        return true;
    }

    // ─── Observable Collections ───────────────────────────────────
    public ObservableCollection<DeviceTreeNode> DeviceTree { get; }
    public ObservableCollection<ChannelMappingItem> ChannelMappings { get; }
    public ObservableCollection<string> ChannelTypeFilters { get; }
    public ObservableCollection<string> TaskTypes { get; }

    /// <summary>
    /// Changing the tree selection re-filters the catalog grid and updates the device info panel;
    /// reselecting the same node does nothing because the handler only runs when the setter reports
    /// a change.
    /// </summary>
    public DeviceTreeNode? SelectedTreeNode
    {
        get => _selectedTreeNode;
        set
        {
            if (SetProperty(ref _selectedTreeNode, value))
            {
                OnTreeNodeSelected(value);
            }
        }
    }

    /// <summary>
    /// The setter re-filters on every assignment, even when the value did not change, so each
    /// keystroke rebuilds ChannelMappings.
    /// </summary>
    public string SearchFilter
    {
        get => _searchFilter;
        set { SetProperty(ref _searchFilter, value); ApplyChannelFilter(); }
    }

    public string StatusMessage { get => _statusMessage; set => SetProperty(ref _statusMessage, value); }
    public Brush StatusColor { get => _statusColor; set => SetProperty(ref _statusColor, value); }
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }
    public bool HasSelectedDevice { get => _hasSelectedDevice; set => SetProperty(ref _hasSelectedDevice, value); }
    public string SelectedDeviceName { get => _selectedDeviceName; set => SetProperty(ref _selectedDeviceName, value); }
    public string SelectedDeviceProduct { get => _selectedDeviceProduct; set => SetProperty(ref _selectedDeviceProduct, value); }
    public string SelectedDeviceSerial { get => _selectedDeviceSerial; set => SetProperty(ref _selectedDeviceSerial, value); }
    public string SelectedDeviceIsSimulated { get => _selectedDeviceIsSimulated; set => SetProperty(ref _selectedDeviceIsSimulated, value); }

    /// <summary>
    /// Changing the type filter re-runs the filter for the current tree selection or, with none,
    /// over all devices.
    /// </summary>
    public string SelectedChannelTypeFilter
    {
        get => _selectedChannelTypeFilter;
        set { SetProperty(ref _selectedChannelTypeFilter, value); ApplyChannelFilter(); }
    }

    public ChannelMappingItem? SelectedChannelMapping
    {
        get => _selectedChannelMapping;
        set => SetProperty(ref _selectedChannelMapping, value);
    }

    public string NewTaskName { get => _newTaskName; set => SetProperty(ref _newTaskName, value); }
    public string SelectedNewTaskType { get => _selectedNewTaskType; set => SetProperty(ref _selectedNewTaskType, value); }
    public int AliasedChannelCount { get => _aliasedChannelCount; set => SetProperty(ref _aliasedChannelCount, value); }
    public int TotalChannelCount { get => _totalChannelCount; set => SetProperty(ref _totalChannelCount, value); }
    public DateTime LastSaveTime { get => _lastSaveTime; set => SetProperty(ref _lastSaveTime, value); }
    public int DeviceCount { get => _deviceCount; set => SetProperty(ref _deviceCount, value); }

    public ObservableCollection<string> SavedTaskNames
    {
        get => _savedTaskNames;
        set => SetProperty(ref _savedTaskNames, value);
    }

    /// <summary>
    /// Setting this property is what loads a task: OnSelectedTaskChanged runs when the setter
    /// reports a change and repopulates TaskChannels, including when it is set to null after a
    /// delete.
    /// </summary>
    public string SelectedTaskName
    {
        get => _selectedTaskName;
        set
        {
            if (SetProperty(ref _selectedTaskName, value))
            {
                OnSelectedTaskChanged(value);
            }
        }
    }

    public ObservableCollection<TaskChannelItem> TaskChannels
    {
        get => _taskChannels;
        set => SetProperty(ref _taskChannels, value);
    }

    public TaskChannelItem? SelectedChannel
    {
        get => _selectedChannel;
        set => SetProperty(ref _selectedChannel, value);
    }

    public bool IsChannelListEmpty
    {
        get => _isChannelListEmpty;
        set => SetProperty(ref _isChannelListEmpty, value);
    }

    // ─── Commands ──────────────────────────────────────────────────
    public ICommand RefreshDevicesCommand { get; }
    public ICommand SelfTestSelectedDeviceCommand { get; }
    public ICommand ResetSelectedDeviceCommand { get; }
    public ICommand ApplyAllAliasesCommand { get; }
    public ICommand ExportAliasesCommand { get; }
    public ICommand ImportAliasesCommand { get; }
    public ICommand ClearAllAliasesCommand { get; }
    public ICommand CreateTaskFromSelectedCommand { get; }
    public ICommand SaveTaskToMAXCommand { get; }
    public ICommand RefreshSavedTasksCommand { get; }
    public ICommand RefreshAllCommand { get; }
    public ICommand DeleteSelectedTaskCommand { get; }
    public ICommand CreateTaskCommand { get; }

    // ═══════════════════════════════════════════════════════════════
    // ✅ Private Methods
    // ═══════════════════════════════════════════════════════════════

    private void ExecuteRefreshDevices()
    {
        IsBusy = true;
        StatusMessage = "Scanning devices...";
        StatusColor = new SolidColorBrush(Color.FromRgb(2, 136, 209));

        try
        {
            // All three collections are emptied before the service is called, so on an exception
            // the screen shows no devices rather than a mix of old and new.
            DeviceTree.Clear();
            _allChannelMappings.Clear();
            ChannelMappings.Clear();

            var deviceNames = _niDeviceService.GetAllDeviceNames();

            // DeviceCount is set before the empty check, so it reads zero when the service returns
            // null or nothing.
            DeviceCount = deviceNames?.Count ?? 0;

            if (deviceNames == null || deviceNames.Count == 0)
            {
                StatusMessage = "No NI-DAQmx devices found.";
                StatusColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
                IsBusy = false;
                UpdateCounts();
                return;
            }

            // Chassis names are matched ignoring case and only within one scan, so modules
            // reporting the same chassis in any casing end up under a single chassis node.
            var chassisNodes = new Dictionary<string, DeviceTreeNode>(StringComparer.OrdinalIgnoreCase);

            foreach (var devName in deviceNames)
            {
                try
                {
                    var deviceInfo = _niDeviceService.GetDeviceInfo(devName);
                    BuildDeviceNode(deviceInfo, chassisNodes);
                }
                catch (Exception devEx)
                {
                    DebugHelper.Log(DebugLevel.Warning, "DeviceChannelManager",
                        $"⚠️ Error loading {devName}: {devEx.Message}", nameof(ExecuteRefreshDevices), 1468);
                }
            }

            // Re-filters using whatever tree node and filters were selected before the scan; the
            // old node object is no longer part of the rebuilt tree.
            ApplyChannelFilter();
            UpdateCounts();

            StatusMessage = $"Found {DeviceCount} device(s), {TotalChannelCount} channels.";
            StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));

            DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
                $"✅ Discovered {DeviceCount} devices, {TotalChannelCount} channels",
                nameof(ExecuteRefreshDevices), 1479);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            DebugHelper.LogException("DeviceChannelManager", ex, "RefreshDevices");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Adds one device to the tree, under its chassis node when ChassisName is set (creating that
    /// node on first sight) or at the top level otherwise. Its channel groups are built first and
    /// also fill _allChannelMappings, then the device node is attached.
    /// </summary>
    private void BuildDeviceNode(NIDeviceInfo deviceInfo, Dictionary<string, DeviceTreeNode> chassisNodes)
    {
        var devName = deviceInfo.DeviceName;
        var chassisName = deviceInfo.ChassisName;
        var slotNumber = deviceInfo.SlotNumber;

        DeviceTreeNode? chassisNode = null;

        // TryGetValue fills chassisNode for a chassis seen earlier in this scan; only an unseen
        // chassis gets a new node, added to the top level of the tree at that moment.
        if (!string.IsNullOrEmpty(chassisName) && !chassisNodes.TryGetValue(chassisName, out chassisNode))
        {
            chassisNode = new DeviceTreeNode
            {
                DisplayName = chassisName,
                Icon = "📦",
                ProductInfo = "CompactDAQ Chassis",
                NodeType = DeviceTreeNodeType.Chassis,
                NodeId = chassisName,
                IsExpanded = true
            };
            chassisNodes[chassisName] = chassisNode;
            DeviceTree.Add(chassisNode);
        }

        // Example: slot 2 turns a ProductType of "X" into "X [Slot 2]"; a negative slot adds
        // nothing.
        var slotLabel = slotNumber >= 0 ? $" [Slot {slotNumber}]" : "";
        var deviceNode = new DeviceTreeNode
        {
            DisplayName = devName,
            Icon = "🔧",
            ProductInfo = deviceInfo.ProductType + slotLabel,
            NodeType = DeviceTreeNodeType.Device,
            NodeId = devName,
            IsExpanded = true
        };

        // Groups are added in this fixed order, and a type with a null or empty channel list gets
        // no group node at all.
        AddChannelGroupFromList(deviceNode, deviceInfo.AIChannels, "Analog Input", "AI");
        AddChannelGroupFromList(deviceNode, deviceInfo.AOChannels, "Analog Output", "AO");
        AddChannelGroupFromList(deviceNode, deviceInfo.DIChannels, "Digital Input", "DI");
        AddChannelGroupFromList(deviceNode, deviceInfo.DOChannels, "Digital Output", "DO");
        AddChannelGroupFromList(deviceNode, deviceInfo.CIChannels, "Counter Input", "CI");
        AddChannelGroupFromList(deviceNode, deviceInfo.COChannels, "Counter Output", "CO");

        if (chassisNode != null)
        {
            chassisNode.Children.Add(deviceNode);
        }
        else
        {
            DeviceTree.Add(deviceNode);
        }

        // Only the first device built while nothing is selected becomes the selection; nothing in
        // this class sets HasSelectedDevice back to false, so later scans keep the existing
        // selection fields.
        if (!HasSelectedDevice)
        {
            SelectDevice(devName, deviceInfo.ProductType, deviceInfo.SerialNumber, deviceInfo.IsSimulated);
        }
    }

    /// <summary>
    /// Builds one group node such as "Analog Input (4)" under a device and adds one channel node
    /// and one catalog row per channel, each taking its alias, description and unit from the store.
    /// </summary>
    private void AddChannelGroupFromList(DeviceTreeNode deviceNode, List<string> channels,
                                          string groupLabel, string typeCode)
    {
        if (channels == null || channels.Count == 0) return;

        // Codes without an entry fall back to a gray brush and a pin icon.
        var typeColor = TypeColors.ContainsKey(typeCode) ? TypeColors[typeCode] : new SolidColorBrush(Colors.Gray);
        var typeIcon = TypeIcons.ContainsKey(typeCode) ? TypeIcons[typeCode] : "📌";

        // The NodeId "<device>/<type>", e.g. "Dev1/AI", is what ExtractDeviceFromGroupId and
        // ExtractTypeFromGroupId split apart when the group is selected.
        var groupNode = new DeviceTreeNode
        {
            DisplayName = $"{groupLabel} ({channels.Count})",
            Icon = typeIcon,
            NodeType = DeviceTreeNodeType.ChannelGroup,
            NodeId = $"{deviceNode.NodeId}/{typeCode}",
            HasBadge = true,
            BadgeText = typeCode,
            TypeColor = typeColor,
            IsExpanded = false
        };

        foreach (var channelName in channels)
        {
            var alias = _aliasPersistence.GetAlias(channelName);
            bool hasAlias = alias != null && !string.IsNullOrWhiteSpace(alias.Alias);

            string shortName = ExtractShortName(channelName);

            // An aliased channel shows its alias with the short physical name as a hint, e.g.
            // "Inlet" with "(ai0)"; otherwise it shows only "ai0". NodeId keeps the full physical
            // name so RefreshNodeAliases and selection can find the catalog row.
            var channelNode = new DeviceTreeNode
            {
                DisplayName = hasAlias ? alias.Alias : shortName,
                Icon = hasAlias ? "✏️" : "•",
                NodeType = DeviceTreeNodeType.Channel,
                NodeId = channelName,
                HasAlias = hasAlias,
                PhysicalNameHint = hasAlias ? $"({shortName})" : ""
            };

            groupNode.Children.Add(channelNode);

            // DeviceName is the device node's id, which the device filters compare against; every
            // new row starts unselected and with SyncToMAX off, whatever was chosen before the
            // scan.
            _allChannelMappings.Add(new ChannelMappingItem
            {
                PhysicalChannel = channelName,
                ChannelType = typeCode,
                TypeColor = typeColor,
                DeviceName = deviceNode.NodeId,
                Alias = alias?.Alias ?? "",
                Description = alias?.Description ?? "",
                Unit = alias?.Unit ?? "",
                SyncToMAX = false,
                IsSelected = false,
            });
        }

        deviceNode.Children.Add(groupNode);
    }

    /// <summary>
    /// Returns the part after the last slash, e.g. "Dev1/port0/line3" gives "line3"; a name without
    /// a slash, or null or empty, is returned as is.
    /// </summary>
    private string ExtractShortName(string physicalChannel)
    {
        if (string.IsNullOrEmpty(physicalChannel)) return physicalChannel;

        var lastSlash = physicalChannel.LastIndexOf('/');
        if (lastSlash < 0) return physicalChannel;

        return physicalChannel.Substring(lastSlash + 1);
    }

    /// <summary>
    /// Shows a real device in the info panel; the simulated flag is shown as "Yes" or "No".
    /// </summary>
    private void SelectDevice(string devName, string product, string serial, bool simulated)
    {
        HasSelectedDevice = true;
        SelectedDeviceName = devName;
        SelectedDeviceProduct = product;
        SelectedDeviceSerial = serial;
        SelectedDeviceIsSimulated = simulated ? "Yes" : "No";
    }

    /// <summary>
    /// Each node type filters the catalog differently: a chassis by name prefix, a device by exact
    /// device name, a group by device and type, a channel by its device and then highlighting its
    /// own row. Every branch except the chassis one queries the service again for the device
    /// details.
    /// </summary>
    private void OnTreeNodeSelected(DeviceTreeNode? node)
    {
        if (node == null) return;

        switch (node.NodeType)
        {
            case DeviceTreeNodeType.Chassis:
                UpdateDeviceInfoPanel(node);
                FilterChannelsByDevicePrefix(node.NodeId);
                break;

            case DeviceTreeNodeType.Device:
                UpdateDeviceInfoFromDevice(node.NodeId);
                FilterChannelsByDevice(node.NodeId);
                break;

            case DeviceTreeNodeType.ChannelGroup:
                // The group id is split at its last slash, so "Dev1/AI" gives device "Dev1" and
                // type "AI"; the group's own type replaces the type filter chosen in the list.
                string deviceFromGroup = ExtractDeviceFromGroupId(node.NodeId);
                string typeFromGroup = ExtractTypeFromGroupId(node.NodeId);
                UpdateDeviceInfoFromDevice(deviceFromGroup);
                FilterChannelsByDeviceAndType(deviceFromGroup, typeFromGroup);
                break;

            case DeviceTreeNodeType.Channel:
                // The device is taken up to the first slash of the physical name, e.g. "Dev1/ai0"
                // gives "Dev1".
                string deviceFromChan = ExtractDeviceFromPhysicalChannel(node.NodeId);
                UpdateDeviceInfoFromDevice(deviceFromChan);
                FilterChannelsByDevice(deviceFromChan);
                SelectChannelInGrid(node.NodeId);
                break;
        }
    }

    /// <summary>
    /// A chassis has no serial or simulation flag in the tree, so dashes are shown; the product
    /// falls back to the chassis label when ProductInfo is null.
    /// </summary>
    private void UpdateDeviceInfoPanel(DeviceTreeNode chassisNode)
    {
        HasSelectedDevice = true;
        SelectedDeviceName = chassisNode.NodeId;
        SelectedDeviceProduct = chassisNode.ProductInfo ?? "CompactDAQ Chassis";
        SelectedDeviceSerial = "-";
        SelectedDeviceIsSimulated = "-";
    }

    /// <summary>
    /// Fetches current details for the device. An inaccessible device, or any exception from the
    /// service, still marks a selection with placeholder values, so self-test and reset stay
    /// enabled for that name.
    /// </summary>
    private void UpdateDeviceInfoFromDevice(string deviceName)
    {
        if (string.IsNullOrEmpty(deviceName)) return;

        try
        {
            var deviceInfo = _niDeviceService.GetDeviceInfo(deviceName);

            if (deviceInfo.IsAccessible)
            {
                SelectDevice(deviceName, deviceInfo.ProductType, deviceInfo.SerialNumber, deviceInfo.IsSimulated);
            }
            else
            {
                HasSelectedDevice = true;
                SelectedDeviceName = deviceName;
                SelectedDeviceProduct = "Unknown";
                SelectedDeviceSerial = "N/A";
                SelectedDeviceIsSimulated = "N/A";
            }
        }
        catch
        {
            HasSelectedDevice = true;
            SelectedDeviceName = deviceName;
            SelectedDeviceProduct = "Unknown";
            SelectedDeviceSerial = "N/A";
            SelectedDeviceIsSimulated = "N/A";
        }
    }

    /// <summary>
    /// Rebuilds ChannelMappings with rows of one device, ignoring case, then applies the type
    /// filter and the search text. The search is case-insensitive and matches physical name, alias
    /// or description, but not the device name.
    /// </summary>
    private void FilterChannelsByDevice(string deviceName)
    {
        ChannelMappings.Clear();
        var filtered = _allChannelMappings.Where(c =>
            c.DeviceName.Equals(deviceName, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(SelectedChannelTypeFilter) && SelectedChannelTypeFilter != "All")
        {
            filtered = filtered.Where(c =>
                c.ChannelType.Equals(SelectedChannelTypeFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(SearchFilter))
        {
            var filter = SearchFilter.ToLowerInvariant();
            filtered = filtered.Where(c =>
                c.PhysicalChannel.ToLowerInvariant().Contains(filter) ||
                (c.Alias ?? "").ToLowerInvariant().Contains(filter) ||
                (c.Description ?? "").ToLowerInvariant().Contains(filter));
        }

        foreach (var item in filtered)
            ChannelMappings.Add(item);

        UpdateCounts();
    }

    /// <summary>
    /// A row matches when either its DeviceName or its physical channel starts with the chassis
    /// name, ignoring case; type filter and search then narrow it as for a single device.
    /// </summary>
    private void FilterChannelsByDevicePrefix(string chassisPrefix)
    {
        ChannelMappings.Clear();
        var filtered = _allChannelMappings.Where(c =>
            c.DeviceName.StartsWith(chassisPrefix, StringComparison.OrdinalIgnoreCase) ||
            c.PhysicalChannel.StartsWith(chassisPrefix, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrEmpty(SelectedChannelTypeFilter) && SelectedChannelTypeFilter != "All")
        {
            filtered = filtered.Where(c =>
                c.ChannelType.Equals(SelectedChannelTypeFilter, StringComparison.OrdinalIgnoreCase));
        }

        if (!string.IsNullOrWhiteSpace(SearchFilter))
        {
            var filter = SearchFilter.ToLowerInvariant();
            filtered = filtered.Where(c =>
                c.PhysicalChannel.ToLowerInvariant().Contains(filter) ||
                (c.Alias ?? "").ToLowerInvariant().Contains(filter) ||
                (c.Description ?? "").ToLowerInvariant().Contains(filter));
        }

        foreach (var item in filtered)
            ChannelMappings.Add(item);

        UpdateCounts();
    }

    /// <summary>
    /// The type comes from the selected group, so SelectedChannelTypeFilter is not applied here;
    /// only the search text narrows further.
    /// </summary>
    private void FilterChannelsByDeviceAndType(string deviceName, string typeCode)
    {
        ChannelMappings.Clear();
        var filtered = _allChannelMappings.Where(c =>
            c.DeviceName.Equals(deviceName, StringComparison.OrdinalIgnoreCase) &&
            c.ChannelType.Equals(typeCode, StringComparison.OrdinalIgnoreCase));

        if (!string.IsNullOrWhiteSpace(SearchFilter))
        {
            var filter = SearchFilter.ToLowerInvariant();
            filtered = filtered.Where(c =>
                c.PhysicalChannel.ToLowerInvariant().Contains(filter) ||
                (c.Alias ?? "").ToLowerInvariant().Contains(filter) ||
                (c.Description ?? "").ToLowerInvariant().Contains(filter));
        }

        foreach (var item in filtered)
            ChannelMappings.Add(item);

        UpdateCounts();
    }

    /// <summary>
    /// Leaves the previous selection unchanged when the channel was filtered out of
    /// ChannelMappings.
    /// </summary>
    private void SelectChannelInGrid(string physicalChannel)
    {
        var match = ChannelMappings.FirstOrDefault(c =>
            c.PhysicalChannel.Equals(physicalChannel, StringComparison.OrdinalIgnoreCase));
        if (match != null)
        {
            SelectedChannelMapping = match;
        }
    }

    /// <summary>
    /// Example: "Dev1/AI" gives "Dev1". An id with no slash, or with a slash only at the start, is
    /// returned whole.
    /// </summary>
    private string ExtractDeviceFromGroupId(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return "";
        var lastSlash = groupId.LastIndexOf('/');
        if (lastSlash <= 0) return groupId;
        return groupId.Substring(0, lastSlash);
    }

    /// <summary>
    /// Example: "Dev1/AI" gives "AI"; an id with no slash is returned whole.
    /// </summary>
    private string ExtractTypeFromGroupId(string groupId)
    {
        if (string.IsNullOrEmpty(groupId)) return "";
        var lastSlash = groupId.LastIndexOf('/');
        if (lastSlash < 0) return groupId;
        return groupId.Substring(lastSlash + 1);
    }

    /// <summary>
    /// Example: "Dev1/ai0" gives "Dev1"; a name without a slash or starting with one is returned
    /// whole.
    /// </summary>
    private string ExtractDeviceFromPhysicalChannel(string physicalChannel)
    {
        if (string.IsNullOrEmpty(physicalChannel)) return "";
        var slash = physicalChannel.IndexOf('/');
        if (slash <= 0) return physicalChannel;
        return physicalChannel.Substring(0, slash);
    }

    /// <summary>
    /// Central re-filter called by the filter setters, scans, clears and imports. With a tree node
    /// selected it replays that node's selection so the branch is kept; otherwise it filters the
    /// whole catalog.
    /// </summary>
    private void ApplyChannelFilter()
    {
        if (SelectedTreeNode != null)
        {
            OnTreeNodeSelected(SelectedTreeNode);
            return;
        }

        ChannelMappings.Clear();
        IEnumerable<ChannelMappingItem> filtered = _allChannelMappings;

        if (!string.IsNullOrEmpty(SelectedChannelTypeFilter) && SelectedChannelTypeFilter != "All")
        {
            filtered = filtered.Where(c =>
                c.ChannelType.Equals(SelectedChannelTypeFilter, StringComparison.OrdinalIgnoreCase));
        }

        // Only this catalog-wide search also matches the device name, so typing "Dev2" finds all
        // of its rows here but not inside a single-device view.
        if (!string.IsNullOrWhiteSpace(SearchFilter))
        {
            var filter = SearchFilter.ToLowerInvariant();
            filtered = filtered.Where(c =>
                c.PhysicalChannel.ToLowerInvariant().Contains(filter) ||
                (c.Alias ?? "").ToLowerInvariant().Contains(filter) ||
                (c.Description ?? "").ToLowerInvariant().Contains(filter) ||
                c.DeviceName.ToLowerInvariant().Contains(filter));
        }

        foreach (var item in filtered)
            ChannelMappings.Add(item);

        UpdateCounts();
    }

    /// <summary>
    /// Counts follow the loaded task when one is selected and the whole catalog otherwise. Example:
    /// a selected task with 4 channels, 1 aliased, shows 4 and 1 even if the catalog holds 64
    /// channels.
    /// </summary>
    private void UpdateCounts()
    {
        // ✅ แสดงจำนวน channel ใน Task Config
        TotalChannelCount = TaskChannels?.Count ?? 0;
        AliasedChannelCount = TaskChannels?.Count(c => c.HasAlias) ?? 0;

        // ยกเว้น task ว่าง (ยังไม่ได้ select) — fallback เป็น Query Channels catalog
        if (string.IsNullOrWhiteSpace(SelectedTaskName))
        {
            TotalChannelCount = _allChannelMappings.Count;
            AliasedChannelCount = _allChannelMappings.Count(c => c.HasAlias);
        }
    }

    // ─── Device Tool Commands ──────────────────────────────────────
    private void ExecuteSelfTest()
    {
        // The device name is re-checked because the command's CanExecute only tests
        // HasSelectedDevice.
        if (string.IsNullOrEmpty(SelectedDeviceName)) return;

        IsBusy = true;
        StatusMessage = $"Self-testing {SelectedDeviceName}...";
        StatusColor = new SolidColorBrush(Color.FromRgb(2, 136, 209));

        try
        {
            var result = _niDeviceService.SelfTestDevice(SelectedDeviceName);
            if (result.Success)
            {
                StatusMessage = $"✓ {result.Message}";
                StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
            }
            else
            {
                StatusMessage = $"✗ {result.Message}";
                StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Self-test error: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Resets the selected device after confirmation and, on success, rescans all devices, which
    /// rebuilds the catalog from stored aliases and replaces the reset message with the scan's
    /// status.
    /// </summary>
    private void ExecuteResetDevice()
    {
        if (string.IsNullOrEmpty(SelectedDeviceName)) return;

        if (!_dialogService.ShowConfirm(
            $"Reset device '{SelectedDeviceName}'?\nThis will stop any running tasks.",
            "Reset Device"))
            return;

        IsBusy = true;

        try
        {
            var result = _niDeviceService.ResetDevice(SelectedDeviceName);
            if (result.Success)
            {
                StatusMessage = $"✓ {result.Message}";
                StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                // The nested scan sets IsBusy to false in its own finally block before this
                // method's finally runs.
                ExecuteRefreshDevices();
            }
            else
            {
                StatusMessage = $"✗ {result.Message}";
                StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Reset failed: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ─── Alias Commands ────────────────────────────────────────────
    private void ExecuteApplyAllAliases()
    {
        // Saves aliases from the catalog only, not from the task grid, and pushes descriptions to
        // MAX for rows marked SyncToMAX. Unlike ApplyChangesAsync it counts failed MAX writes and
        // shows them with the warning color.
        IsBusy = true;
        StatusMessage = "Saving aliases...";
        StatusColor = new SolidColorBrush(Color.FromRgb(2, 136, 209));

        try
        {
            int savedCount = 0;
            int syncedCount = 0;
            int errorCount = 0;

            foreach (var item in _allChannelMappings)
            {
                if (item.HasAlias)
                {
                    _aliasPersistence.SetAlias(item.PhysicalChannel, item.Alias, item.Description, item.Unit);
                    savedCount++;

                    if (item.SyncToMAX)
                    {
                        var desc = string.IsNullOrWhiteSpace(item.Description)
                            ? item.Alias
                            : $"{item.Alias} — {item.Description}";

                        // Description text is built as in ApplyChangesAsync, e.g. "Inlet —
                        // Pressure", or just the alias when the description is blank.
                        bool set = _niDeviceService.SetPhysicalChannelDescription(item.PhysicalChannel, desc);
                        if (set) syncedCount++;
                        else errorCount++;
                    }
                }
                else
                {
                    _aliasPersistence.Remove(item.PhysicalChannel);
                }
            }

            // One file write after all rows are processed; an exception before it leaves the file
            // as it was while the store already holds the changes.
            _aliasPersistence.Save();

            LastSaveTime = DateTime.Now;
            RefreshTreeAliases();
            UpdateCounts();
            HasUnsavedChanges = false;

            var maxInfo = syncedCount > 0 ? $", {syncedCount} synced to NI MAX" : "";
            var errInfo = errorCount > 0 ? $" ({errorCount} MAX errors)" : "";
            StatusMessage = $"✓ {savedCount} alias(es) saved{maxInfo}{errInfo}";
            // Any failed MAX write turns the status to the warning color even though every alias
            // was saved locally.
            StatusColor = errorCount > 0
                ? new SolidColorBrush(Color.FromRgb(255, 152, 0))
                : new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Save error: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            DebugHelper.LogException("DeviceChannelManager", ex, "ApplyAllAliases");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Clears every alias, description and unit in the catalog and in the store and writes the
    /// empty store at once, after a confirmation. Task grid items keep their alias values.
    /// </summary>
    private void ExecuteClearAllAliases()
    {
        if (!_dialogService.ShowConfirm(
            "Remove ALL custom channel aliases?\nThis cannot be undone.",
            "Clear All Aliases"))
            return;

        // Reset all configurable display items (aliases)
        foreach (var item in _allChannelMappings)
        {
            item.Alias = "";
            item.Description = "";
            item.Unit = "";
        }

        // Persist empty state to disk
        _aliasPersistence.ClearAll();
        // Saved immediately, so unlike an import this change needs no separate apply.
        _aliasPersistence.Save();

        // Re-filtering and refreshing the tree make both the grid and channel nodes show physical
        // short names again.
        ApplyChannelFilter();
        RefreshTreeAliases();
        UpdateCounts();
        LastSaveTime = DateTime.Now;
        HasUnsavedChanges = false;
        StatusMessage = "✓ All aliases cleared.";
        StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
    }

    /// <summary>
    /// Updates channel node labels in place from the catalog rows without rebuilding the tree, so
    /// expansion state and the selected node are kept.
    /// </summary>
    private void RefreshTreeAliases()
    {
        foreach (var deviceNode in DeviceTree)
        {
            RefreshNodeAliases(deviceNode);
        }
    }

    /// <summary>
    /// Walks the tree recursively; only channel nodes change, each looked up in the catalog by
    /// physical name ignoring case, and a node with no matching row is shown without an alias.
    /// </summary>
    private void RefreshNodeAliases(DeviceTreeNode node)
    {
        if (node.NodeType == DeviceTreeNodeType.Channel)
        {
            var mapping = _allChannelMappings.FirstOrDefault(m =>
                m.PhysicalChannel.Equals(node.NodeId, StringComparison.OrdinalIgnoreCase));

            if (mapping != null && mapping.HasAlias)
            {
                node.DisplayName = mapping.Alias;
                node.HasAlias = true;
                node.Icon = "✏️";
                node.PhysicalNameHint = $"({ExtractShortName(node.NodeId)})";
            }
            else
            {
                node.DisplayName = ExtractShortName(node.NodeId);
                node.HasAlias = false;
                node.Icon = "•";
                node.PhysicalNameHint = "";
            }
        }

        if (node.Children != null)
        {
            foreach (var child in node.Children)
            {
                RefreshNodeAliases(child);
            }
        }
    }

    private void ExecuteExportAliases()
    {
        // The suggested file name carries a timestamp, e.g. channel_aliases_20240131_093000.csv
        // for that moment, so repeated exports do not collide.
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
            FileName = $"channel_aliases_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            Title = "Export Channel Aliases"
        };

        if (sfd.ShowDialog() != true) return;

        try
        {
            var sb = new System.Text.StringBuilder();
            // The header order matches the columns ExecuteImportAliases reads: physical channel,
            // alias, description, unit; the type and device columns are written but not read back.
            sb.AppendLine("PhysicalChannel,Alias,Description,Unit,ChannelType,Device");

            foreach (var item in _allChannelMappings)
            {
                // Every row of the catalog is written regardless of the current filter, each field
                // wrapped in double quotes so commas inside values survive ParseCsvLine.
                sb.AppendLine($"\"{item.PhysicalChannel}\",\"{item.Alias}\",\"{item.Description}\",\"{item.Unit}\",\"{item.ChannelType}\",\"{item.DeviceName}\"");
            }

            File.WriteAllText(sfd.FileName, sb.ToString(), System.Text.Encoding.UTF8);

            StatusMessage = $"✓ Exported {_allChannelMappings.Count} channels to CSV.";
            StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Export error: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
        }
    }

    /// <summary>
    /// Reads a CSV in the export layout and copies alias, description and unit into matching
    /// catalog rows. It neither saves nor refreshes the tree: the screen is only marked as having
    /// unsaved changes.
    /// </summary>
    private void ExecuteImportAliases()
    {
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
            Title = "Import Channel Aliases"
        };

        if (ofd.ShowDialog() != true) return;

        try
        {
            var lines = File.ReadAllLines(ofd.FileName, System.Text.Encoding.UTF8);
            int importedCount = 0;

            // Starting at index 1 skips the header row; blank lines are ignored.
            for (int i = 1; i < lines.Length; i++) // skip header
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var parts = ParseCsvLine(lines[i]);
                // Lines with fewer than four fields are skipped silently; extra fields are
                // ignored.
                if (parts.Length >= 4)
                {
                    var physChan = parts[0].Trim('"');
                    var alias = parts[1].Trim('"');
                    var desc = parts[2].Trim('"');
                    var unit = parts[3].Trim('"');

                    // Update existing mapping
                    var mapping = _allChannelMappings.FirstOrDefault(m =>
                        m.PhysicalChannel.Equals(physChan, StringComparison.OrdinalIgnoreCase));
                    // Rows for channels not in the current catalog, or with a blank alias, are
                    // skipped, so an import never clears an existing alias.
                    if (mapping != null && !string.IsNullOrWhiteSpace(alias))
                    {
                        mapping.Alias = alias;
                        mapping.Description = desc;
                        mapping.Unit = unit;
                        importedCount++;
                    }
                }
            }

            ApplyChannelFilter();
            HasUnsavedChanges = true;
            StatusMessage = $"✓ Imported {importedCount} alias(es). Click 'Apply All' to save.";
            StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Import error: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
        }
    }

    /// <summary>
    /// Splits on commas outside double quotes and drops the quote characters themselves. Example:
    /// "Dev1/ai0","Temp, inlet","","C" gives four fields: Dev1/ai0, Temp, inlet as one field, an
    /// empty field, and C. A line always yields at least one field.
    /// </summary>
    private string[] ParseCsvLine(string line)
    {
        var parts = new List<string>();
        bool inQuotes = false;
        var current = new System.Text.StringBuilder();

        foreach (char c in line)
        {
            if (c == '"') inQuotes = !inQuotes;
            else if (c == ',' && !inQuotes)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else current.Append(c);
        }
        parts.Add(current.ToString());
        return parts.ToArray();
    }

    private void ExecuteCreateTaskFromSelected()
    {
        // ✅ ใช้ channels ที่ถูก "เลือก" (IsSelected) จาก grid เท่านั้น
        var selectedChannels = _allChannelMappings.Where(m => m.IsSelected).ToList();

        // Only rows ticked in the catalog count, including ticked rows hidden by the current
        // filter.
        if (!selectedChannels.Any())
        {
            StatusMessage = "⚠ No channels selected. Check the ✓ column.";
            StatusColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            return;
        }

        IsBusy = true;
        StatusMessage = $"Creating task '{NewTaskName}'...";

        try
        {
            // The request never asks for an overwrite, so an existing task of that name is left to
            // the service to handle; a missing type falls back to the voltage label.
            var request = new DataAcquisition.Services.NI.NITaskCreationRequest
            {
                TaskName = NewTaskName,
                TaskType = SelectedNewTaskType ?? "Analog Input - Voltage",
                OverwriteIfExists = false,
                Channels = selectedChannels.Select(ch => new DataAcquisition.Services.NI.NITaskChannelRequest
                {
                    PhysicalChannel = ch.PhysicalChannel,
                    CustomName = ch.HasAlias ? ch.Alias : ""
                }).ToList()
            };

            var result = _niDeviceService.CreateAndSaveTask(request);

            if (result.Success)
            {
                StatusMessage = $"✓ {result.Message}";
                StatusColor = new SolidColorBrush(Color.FromRgb(76, 175, 80));
                ExecuteRefreshSavedTasks();
            }
            else
            {
                StatusMessage = $"✗ {result.Message}";
                StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Task creation failed: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Same as ExecuteCreateTaskFromSelected, except that an existing name, matched ignoring case,
    /// needs confirmation and is then overwritten.
    /// </summary>
    private void ExecuteSaveTaskToMAX()
    {
        // ✅ ใช้ channels ที่ถูก "เลือก" (IsSelected) จาก grid เท่านั้น
        var selectedChannels = _allChannelMappings.Where(m => m.IsSelected).ToList();

        if (!selectedChannels.Any())
        {
            StatusMessage = "⚠ No channels selected.";
            StatusColor = new SolidColorBrush(Color.FromRgb(255, 152, 0));
            return;
        }

        IsBusy = true;
        StatusMessage = $"Saving task '{NewTaskName}' to NI MAX...";

        try
        {
            // The comparison ignores case here, whereas ExecuteCreateTask checks names
            // case-sensitively.
            bool overwrite = SavedTaskNames.Any(t =>
                t.Equals(NewTaskName, StringComparison.OrdinalIgnoreCase));
            if (overwrite && !_dialogService.ShowConfirm(
                $"Task '{NewTaskName}' already exists in NI MAX.\nOverwrite?",
                "Task Exists"))
            {
                IsBusy = false;
                return;
            }

            var request = new DataAcquisition.Services.NI.NITaskCreationRequest
            {
                TaskName = NewTaskName,
                TaskType = SelectedNewTaskType ?? "Analog Input - Voltage",
                OverwriteIfExists = overwrite,
                Channels = selectedChannels.Select(ch => new DataAcquisition.Services.NI.NITaskChannelRequest
                {
                    PhysicalChannel = ch.PhysicalChannel,
                    CustomName = ch.HasAlias ? ch.Alias : ""
                }).ToList()
            };

            var result = _niDeviceService.CreateAndSaveTask(request);

            StatusMessage = result.Success
                ? $"✓ {result.Message}"
                : $"✗ {result.Message}";
            StatusColor = result.Success
                ? new SolidColorBrush(Color.FromRgb(76, 175, 80))
                : new SolidColorBrush(Color.FromRgb(244, 67, 54));

            if (result.Success)
                ExecuteRefreshSavedTasks();
        }
        catch (Exception ex)
        {
            StatusMessage = $"✗ Save failed: {ex.Message}";
            StatusColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Detaches the alias handlers from task channels before clearing everything, so no item keeps
    /// a reference back to this view model through its event.
    /// </summary>
    public override void Cleanup()
    {
        DebugHelper.Log(DebugLevel.Info, "DeviceChannelManager",
            "🧹 Cleanup DeviceChannelManagerViewModel", nameof(Cleanup), 2298);

        if (TaskChannels != null)
        {
            foreach (var ch in TaskChannels)
            {
                ch.PropertyChanged -= OnTaskChannelPropertyChanged;
            }
            TaskChannels.Clear();
        }

        DeviceTree.Clear();
        ChannelMappings.Clear();
        _allChannelMappings.Clear();
        SavedTaskNames?.Clear();

        base.Cleanup();
    }

    /// <summary>
    /// Badge colors for channel groups and catalog rows, keyed by the same type codes as
    /// ChannelTypeFilters.
    /// </summary>
    private static readonly Dictionary<string, Brush> TypeColors = new()
    {
        ["AI"] = new SolidColorBrush(Color.FromRgb(33, 150, 243)),
        ["AO"] = new SolidColorBrush(Color.FromRgb(76, 175, 80)),
        ["DI"] = new SolidColorBrush(Color.FromRgb(255, 152, 0)),
        ["DO"] = new SolidColorBrush(Color.FromRgb(255, 87, 34)),
        ["CI"] = new SolidColorBrush(Color.FromRgb(156, 39, 176)),
        ["CO"] = new SolidColorBrush(Color.FromRgb(0, 150, 136)),
    };

    /// <summary>
    /// Icons for channel group nodes, keyed by type code; unknown codes get the pin icon chosen in
    /// AddChannelGroupFromList.
    /// </summary>
    private static readonly Dictionary<string, string> TypeIcons = new()
    {
        ["AI"] = "📊", ["AO"] = "📈", ["DI"] = "🔢",
        ["DO"] = "💡", ["CI"] = "⏱️", ["CO"] = "⏲️",
    };
}
