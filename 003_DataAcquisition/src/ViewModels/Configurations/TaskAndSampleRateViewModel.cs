/*
 * Backs a settings panel for choosing an NI-DAQmx task, acquisition timing (sample rate, samples
 * per channel, buffer size, master task, backup file and frequency), 24 per-slot function names
 * and a global display precision. Every bound property reads and writes a working copy of
 * TaskAndSampleRateConfig and marks the panel dirty, while a second copy holds the state last
 * loaded or applied. ApplyChangesAsync compares the two copies to choose between two paths. A full
 * apply checks the task and its channels before writing the unified cache, and a display-only
 * apply just stores precision and functions. LoadFromCache (run by the constructor and the restore
 * command) and CancelChanges rebuild the working copy and re-raise every change notification.
 * Changing SelectedTask also pushes the new task's channels to the unified cache at once, ahead of
 * any apply.
 */
using DataAcquisition.Constants;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Views.CustomMessageWindows;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// ViewModel pour la configuration des tâches NI-DAQmx et du taux d'échantillonnage
    /// </summary>
    public class TaskAndSampleRateViewModel : BaseViewModel, IConfigurationViewModel
    {
        /// <summary>
        /// Copy edited by the bound properties. LoadFromCache and CancelChanges replace this object
        /// with a fresh clone rather than changing it in place, so a reference taken earlier stops
        /// reflecting the panel.
        /// </summary>
        private TaskAndSampleRateConfig _workingConfig;
        /// <summary>
        /// Snapshot of the last loaded or applied state. ApplyChangesAsync compares each field
        /// against it and then replaces it with a clone of the working copy, so the two never share
        /// an instance after a load or an apply.
        /// </summary>
        private TaskAndSampleRateConfig _originalConfig;
        /// <summary>
        /// Shared cache that receives the applied config, the current task with its channels, and
        /// the application-wide DecimalPlaces.
        /// </summary>
        private readonly IUnifiedCacheService _unifiedCache;
        /// <summary>
        /// Source of the task name list and of the refresh timestamp shown in LastRefreshInfo.
        /// </summary>
        private readonly ITaskCacheService _taskCacheService;
        /// <summary>
        /// Turns a task name into its channel list. A normal lookup is used on selection and apply,
        /// and a forced refresh only from the refresh command.
        /// </summary>
        private readonly IChannelCacheService _channelCache;
        private readonly IDataAcquisitionService _dataAcquisitionService;
        /// <summary>
        /// Used for every error and confirmation message in this view model.
        /// </summary>
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Guards RefreshTasksAsync against re-entry and is read by the refresh command's
        /// CanExecute.
        /// </summary>
        private bool _isRefreshing;
        /// <summary>
        /// Backing field for HasUnsavedChanges.
        /// </summary>
        private bool _hasUnsavedChanges;
        private string? _lastValidTask; // ✅ Nullable reference type

        public int GlobalDecimalPlaces
        {
            // Precision lives only in _globalDecimalPlaces until ApplyChangesAsync copies it into
            // the working config, so the working copy's own GlobalDecimalPlaces is stale between
            // applies.
            get => _globalDecimalPlaces;
            set
            {
                // SetProperty returns false when the value is equal, so assigning the same number
                // again neither notifies nor marks the panel dirty.
                if (SetProperty(ref _globalDecimalPlaces, value))
                {
                    // Propriétés pour le tooltip
                    OnPropertyChanged(nameof(GlobalDigitsToolTip));
                    // The tooltip and button text are computed from GlobalDecimalPlaces, so
                    // bindings only refresh them when their names are raised here.
                    OnPropertyChanged(nameof(GlobalDigitsDisplayText));
                    // Any change marks the panel dirty, including one made by LoadFromCache or
                    // CancelChanges; those two clear the flag again at their end.
                    MarkAsDirty();
                }
            }
        }

        // Propriété pour le tooltip avec description
        public string GlobalDigitsToolTip =>
            $"Précision globale: {GlobalDecimalPlaces} décimale(s) - Cliquez pour modifier";

        // ✅ Propriété pour affichage compacte dans le bouton
        public string GlobalDigitsDisplayText => GlobalDecimalPlaces.ToString();

        /// <summary>
        /// Indique s'il y a des changements non appliqués
        /// </summary>
        public bool HasUnsavedChanges
        {
            // Set by MarkAsDirty from every editable setter. ApplyChangesAsync, CancelChanges and
            // LoadFromCache clear it, and the private setter keeps other classes from changing it.
            get => _hasUnsavedChanges;
            private set => SetProperty(ref _hasUnsavedChanges, value);
        }

        /// <summary>
        /// Méthode appelée lors de l'application des changements
        /// </summary>
        public async Task<bool> ApplyChangesAsync()
        {
            // The outer try turns any unexpected exception from the cache writes into an error
            // dialog and a false result. In that case HasUnsavedChanges is left as it was.
            try
            {
                // ✅ Validation de base
                if (!Validate())
                {
                    // Validate runs before any change detection, so invalid numbers block even a
                    // display-only apply. Returning false keeps the working copy and the dirty
                    // flag untouched.
                    _dialogService.ShowError("Paramètres invalides",
                        "Veuillez vérifier les valeurs de Sample Rate, Buffer Size et Backup Frequency.");
                    return false;
                }

                // A selected task is required for every apply, including one that only changes
                // precision or functions.
                if (string.IsNullOrEmpty(_workingConfig.SelectedTask))
                {
                    _dialogService.ShowError("Tâche requise",
                        "Veuillez sélectionner une tâche NI-DAQmx avant d'appliquer.");
                    return false;
                }

                // ✅ Vérifier les changements
                bool taskChanged = _workingConfig.SelectedTask != _originalConfig.SelectedTask;
                // Any acquisition field counts as a change. BackupFrequency is a double compared
                // with !=, so 2000.0 against 2000.0001 already differs.
                bool acquisitionChanged = _workingConfig.SampleRate != _originalConfig.SampleRate ||
                                        _workingConfig.SamplesPerChannel != _originalConfig.SamplesPerChannel ||
                                        _workingConfig.BufferSize != _originalConfig.BufferSize ||
                                        _workingConfig.MasterTaskEnabled != _originalConfig.MasterTaskEnabled ||
                                        _workingConfig.SaveBackupFile != _originalConfig.SaveBackupFile ||
                                        _workingConfig.BackupFrequency != _originalConfig.BackupFrequency;
                // Ordinal string comparison over all 24 slots, so 'rms' against 'RMS' counts as
                // changed. Slots that LoadFromCache filled with defaults differ from an empty
                // value in the snapshot and show up here.
                bool functionsChanged = _workingConfig.Function1 != _originalConfig.Function1 ||
                                      _workingConfig.Function2 != _originalConfig.Function2 ||
                                      _workingConfig.Function3 != _originalConfig.Function3 ||
                                      _workingConfig.Function4 != _originalConfig.Function4 ||
                                      _workingConfig.Function5 != _originalConfig.Function5 ||
                                      _workingConfig.Function6 != _originalConfig.Function6 ||
                                      _workingConfig.Function7 != _originalConfig.Function7 ||
                                      _workingConfig.Function8 != _originalConfig.Function8 ||
                                      _workingConfig.Function9 != _originalConfig.Function9 ||
                                      _workingConfig.Function10 != _originalConfig.Function10 ||
                                      _workingConfig.Function11 != _originalConfig.Function11 ||
                                      _workingConfig.Function12 != _originalConfig.Function12 ||
                                      _workingConfig.Function13 != _originalConfig.Function13 ||
                                      _workingConfig.Function14 != _originalConfig.Function14 ||
                                      _workingConfig.Function15 != _originalConfig.Function15 ||
                                      _workingConfig.Function16 != _originalConfig.Function16 ||
                                      _workingConfig.Function17 != _originalConfig.Function17 ||
                                      _workingConfig.Function18 != _originalConfig.Function18 ||
                                      _workingConfig.Function19 != _originalConfig.Function19 ||
                                      _workingConfig.Function20 != _originalConfig.Function20 ||
                                      _workingConfig.Function21 != _originalConfig.Function21 ||
                                      _workingConfig.Function22 != _originalConfig.Function22 ||
                                      _workingConfig.Function23 != _originalConfig.Function23 ||
                                      _workingConfig.Function24 != _originalConfig.Function24;
                // ✅ SÉPARER les changements d'affichage des vrais changements de tâche
                bool displayOnlyChanged = (functionsChanged || GlobalDecimalPlaces != _originalConfig.GlobalDecimalPlaces)
                                          && !taskChanged && !acquisitionChanged;

                // Worked cases: changing only Function3 from P-P to Mean gives functionsChanged
                // true and the other two flags false, so displayOnlyChanged is true and
                // criticalChange false. Changing SampleRate from 2000 to 1000 sets
                // acquisitionChanged, so criticalChange is true and displayOnlyChanged false even
                // if functions changed too; the critical branch then handles both.
                bool criticalChange = taskChanged || acquisitionChanged;

                // ✅ Pas de changements réels
                if (!criticalChange && !displayOnlyChanged)
                {
                    // Nothing differs from the snapshot, so the flag is cleared and true returned
                    // without writing the cache or showing a dialog. A value edited and then set
                    // back still leaves the flag set until this point.
                    HasUnsavedChanges = false;
                    return true;
                }

                // On the critical path, the task must be listed and must resolve to at least one
                // channel before anything is written. A failed check therefore leaves the unified
                // cache exactly as it was.
                if (criticalChange)
                {
                    // ✅ Vérifier que la tâche existe dans le cache
                    if (!AvailableTasks.Contains(_workingConfig.SelectedTask))
                    {
                        // AvailableTasks reflects the task cache as of the last load or refresh,
                        // so a task added since then is reported missing until the refresh command
                        // runs.
                        _dialogService.ShowError("Tâche introuvable",
                            $"La tâche '{_workingConfig.SelectedTask}' n'existe pas.\n\n" +
                            "Cliquez sur 'Refresh Tasks' pour mettre à jour la liste.");
                        return false;
                    }

                    IReadOnlyList<string> channels;
                    try
                    {
                        // Channels come from the normal cache lookup. An exception from it gets
                        // its own dialog with hardware-oriented hints instead of reaching the
                        // outer handler.
                        channels = await _channelCache.GetChannelsForTaskAsync(_workingConfig.SelectedTask);

                        // Null and an empty list are both treated as an unusable task.
                        if (channels == null || channels.Count == 0)
                        {
                            _dialogService.ShowError("Tâche invalide",
                                $"La tâche '{_workingConfig.SelectedTask}' n'a aucun canal valide.\n\n" +
                                "Veuillez vérifier la configuration dans NI MAX.");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _dialogService.ShowError("Erreur NI-DAQmx",
                            $"Impossible de communiquer avec la tâche '{_workingConfig.SelectedTask}'.\n\n" +
                            $"Détails: {ex.Message}\n\n" +
                            "Vérifiez que:\n" +
                            "• Les périphériques NI-DAQmx sont connectés\n" +
                            "• La tâche existe dans NI MAX\n" +
                            "• Les drivers NI-DAQmx sont à jour");
                        return false;
                    }

                    // ✅ SAUVEGARDER dans le cache unifié (GlobalDecimalPlaces + Task actuelle)
                    _workingConfig.GlobalDecimalPlaces = GlobalDecimalPlaces;
                    // The precision was copied into the working copy just before, so the stored
                    // config carries it. The task config, the current task and the application
                    // DecimalPlaces are written in that order.
                    _unifiedCache.UpdateTaskAndSampleRateConfig(_workingConfig);
                    // Publishes the task together with the channel list validated above.
                    _unifiedCache.SetCurrentTask(_workingConfig.SelectedTask, channels);

                    // ✅ SYNCHRONISER AUSSI ApplicationConfig.DecimalPlaces
                    var appConfig = _unifiedCache.GetApplicationConfig();
                    // If the cache returns no application config, the precision is stored only in
                    // the task config.
                    if (appConfig != null)
                    {
                        appConfig.DecimalPlaces = GlobalDecimalPlaces;
                        _unifiedCache.UpdateApplicationConfig(appConfig);
                    }

                    // Listeners are notified only after the cache writes, so a handler reading the
                    // cache sees the new precision. FunctionsChanged fires only when a slot
                    // actually differs from the snapshot.
                    NotifyGlobalDigitsChanged();
                    if (functionsChanged)
                        OnFunctionsChanged();
                }

                else if (displayOnlyChanged)
                {
                    // ✅ Changements d'affichage uniquement
                    _workingConfig.GlobalDecimalPlaces = GlobalDecimalPlaces;
                    // Same writes as the critical branch except SetCurrentTask and the channel
                    // check, so the current task and its channels in the cache stay as they were.
                    _unifiedCache.UpdateTaskAndSampleRateConfig(_workingConfig);

                    // ✅ SYNCHRONISER AUSSI ApplicationConfig.DecimalPlaces
                    var appConfig = _unifiedCache.GetApplicationConfig();
                    if (appConfig != null)
                    {
                        appConfig.DecimalPlaces = GlobalDecimalPlaces;
                        _unifiedCache.UpdateApplicationConfig(appConfig);
                    }

                    // ✅ Notifier les changements d'affichage
                    NotifyGlobalDigitsChanged();

                    if (functionsChanged)
                        OnFunctionsChanged();
                }

                // ✅ Marquer comme sauvegardé
                _originalConfig = _workingConfig.Clone();
                // The snapshot was just replaced by a clone of the working copy, so later edits do
                // not alter it and the next apply compares against what was stored here.
                HasUnsavedChanges = false;

                // ✅ Message approprié selon le type de changement
                if (criticalChange)
                {
                    // The count is read back from the unified cache rather than the local list,
                    // and a null list shows 0.
                    int channelCount = _unifiedCache.GetCurrentTaskChannels()?.Count ?? 0;
                    _dialogService.ShowInfo(
                        $"Configuration appliquée avec succès.\n\n" +
                        $"Tâche: {_workingConfig.SelectedTask}\n" +
                        $"Canaux: {channelCount}\n" +
                        $"Sample Rate: {_workingConfig.SampleRate} Hz\n" +
                        $"Buffer: {_workingConfig.BufferSize}\n" +
                        $"Précision: {GlobalDecimalPlaces} décimales",
                        "Configuration appliquée");
                }
                else if (displayOnlyChanged)
                {
                    // This message mentions modified functions even when only the precision
                    // changed.
                    _dialogService.ShowInfo(
                        $"Paramètres d'affichage mis à jour.\n" +
                        $"Précision: {GlobalDecimalPlaces} décimales\n" +
                        $"Fonctions modifiées.",
                        "Affichage modifié");
                }

                return true;
            }
            catch (Exception ex)
            {
                // Reached for any exception not handled by the channel lookup's own catch; the
                // snapshot and dirty flag keep their previous values if the failure came before
                // they were updated.
                _dialogService.ShowError("Erreur", $"Impossible d'appliquer les modifications:\n\n{ex.Message}");
                return false;
            }
        }


        #region Gestion des fonctions (conservé pour DataGrid)

        /// <summary>
        /// Collection des types de fonctions disponibles
        /// </summary>
        public ObservableCollection<string> FunctionTypes { get; private set; }

        /// <summary>
        /// Raised from ApplyChangesAsync after an applied change to any function slot. It carries
        /// no data, so subscribers read the slots or the cache themselves.
        /// </summary>
        public event EventHandler FunctionsChanged;

        /// <summary>
        /// Only raises the event; nothing is recalculated here.
        /// </summary>
        private void OnFunctionsChanged()
        {
            // ✅ NE PAS relancer les calculs - juste notifier
            FunctionsChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Méthodes de gestion des modifications

        /// <summary>
        /// Annule les modifications non sauvegardées
        /// </summary>
        public void CancelChanges()
        {
            // Any exception is swallowed, so a failure partway through leaves whatever state was
            // reached, including a set dirty flag.
            try
            {
                // Restaurer la configuration de travail depuis l'original
                _workingConfig = _originalConfig.Clone();

                // ✅ IMPORTANT: Restaurer aussi les propriétés de la VM depuis la cache
                var cacheConfig = _unifiedCache.GetTaskAndSampleRateConfig();
                // Precision comes from the unified cache, not from the snapshot; with no cached
                // config the current value stays. Setting it marks the panel dirty, which the last
                // line of this method undoes.
                if (cacheConfig != null)
                {
                    GlobalDecimalPlaces = cacheConfig.GlobalDecimalPlaces;
                }

                // Notifier l'interface de tous les changements (propriétés + fonctions)
                OnPropertyChanged(nameof(SampleRate));
                // Every bound property is raised again because the working copy was swapped out
                // under it. A property added to the view needs adding to this list and to the one
                // in LoadFromCache.
                OnPropertyChanged(nameof(SamplesPerChannel));
                OnPropertyChanged(nameof(BufferSize));
                OnPropertyChanged(nameof(MasterTaskEnabled));
                OnPropertyChanged(nameof(SaveBackupFile));
                OnPropertyChanged(nameof(BackupFrequency));
                OnPropertyChanged(nameof(SelectedTask));
                OnPropertyChanged(nameof(SelectedFunction1));
                OnPropertyChanged(nameof(SelectedFunction2));
                OnPropertyChanged(nameof(SelectedFunction3));
                OnPropertyChanged(nameof(SelectedFunction4));
                OnPropertyChanged(nameof(SelectedFunction5));
                OnPropertyChanged(nameof(SelectedFunction6));
                OnPropertyChanged(nameof(SelectedFunction7));
                OnPropertyChanged(nameof(SelectedFunction8));
                OnPropertyChanged(nameof(SelectedFunction9));
                OnPropertyChanged(nameof(SelectedFunction10));
                OnPropertyChanged(nameof(SelectedFunction11));
                OnPropertyChanged(nameof(SelectedFunction12));
                OnPropertyChanged(nameof(SelectedFunction13));
                OnPropertyChanged(nameof(SelectedFunction14));
                OnPropertyChanged(nameof(SelectedFunction15));
                OnPropertyChanged(nameof(SelectedFunction16));
                OnPropertyChanged(nameof(SelectedFunction17));
                OnPropertyChanged(nameof(SelectedFunction18));
                OnPropertyChanged(nameof(SelectedFunction19));
                OnPropertyChanged(nameof(SelectedFunction20));
                OnPropertyChanged(nameof(SelectedFunction21));
                OnPropertyChanged(nameof(SelectedFunction22));
                OnPropertyChanged(nameof(SelectedFunction23));
                OnPropertyChanged(nameof(SelectedFunction24));

                // Cleared last, after the precision setter above has set it.
                HasUnsavedChanges = false;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Charge les valeurs depuis le cache unifié
        /// </summary>
        public void LoadFromCache()
        {
            // A null config from the cache makes Clone throw. That lands in the catch below and
            // falls back to SetDefaultValues.
            try
            {
                var cache = _unifiedCache.GetTaskAndSampleRateConfig();

                // Two separate clones, so edits to the working copy never reach the snapshot or
                // the object held by the cache.
                _originalConfig = cache.Clone();
                _workingConfig = cache.Clone();

                // ✅ Initialiser fonctions avec défauts si vides
                if (string.IsNullOrEmpty(_workingConfig.Function1)) _workingConfig.Function1 = "Mean";
                // Empty slots follow a three-step cycle: slot n gets Mean when n mod 3 is 1, RMS
                // when it is 2 and P-P when it is 0. For example, slot 10 gets Mean and slot 24
                // gets P-P. Only the working copy is filled, so the snapshot keeps the empty
                // values.
                if (string.IsNullOrEmpty(_workingConfig.Function2)) _workingConfig.Function2 = "RMS";
                if (string.IsNullOrEmpty(_workingConfig.Function3)) _workingConfig.Function3 = "P-P";
                if (string.IsNullOrEmpty(_workingConfig.Function4)) _workingConfig.Function4 = "Mean";
                if (string.IsNullOrEmpty(_workingConfig.Function5)) _workingConfig.Function5 = "RMS";
                if (string.IsNullOrEmpty(_workingConfig.Function6)) _workingConfig.Function6 = "P-P";
                if (string.IsNullOrEmpty(_workingConfig.Function7)) _workingConfig.Function7 = "Mean";
                if (string.IsNullOrEmpty(_workingConfig.Function8)) _workingConfig.Function8 = "RMS";
                if (string.IsNullOrEmpty(_workingConfig.Function9)) _workingConfig.Function9 = "P-P";
                if (string.IsNullOrEmpty(_workingConfig.Function10)) _workingConfig.Function10 = "Mean";
                if (string.IsNullOrEmpty(_workingConfig.Function11)) _workingConfig.Function11 = "RMS";
                if (string.IsNullOrEmpty(_workingConfig.Function12)) _workingConfig.Function12 = "P-P";
                if (string.IsNullOrEmpty(_workingConfig.Function13)) _workingConfig.Function13 = "Mean";
                if (string.IsNullOrEmpty(_workingConfig.Function14)) _workingConfig.Function14 = "RMS";
                if (string.IsNullOrEmpty(_workingConfig.Function15)) _workingConfig.Function15 = "P-P";
                if (string.IsNullOrEmpty(_workingConfig.Function16)) _workingConfig.Function16 = "Mean";
                if (string.IsNullOrEmpty(_workingConfig.Function17)) _workingConfig.Function17 = "RMS";
                if (string.IsNullOrEmpty(_workingConfig.Function18)) _workingConfig.Function18 = "P-P";
                if (string.IsNullOrEmpty(_workingConfig.Function19)) _workingConfig.Function19 = "Mean";
                if (string.IsNullOrEmpty(_workingConfig.Function20)) _workingConfig.Function20 = "RMS";
                if (string.IsNullOrEmpty(_workingConfig.Function21)) _workingConfig.Function21 = "P-P";
                if (string.IsNullOrEmpty(_workingConfig.Function22)) _workingConfig.Function22 = "Mean";
                if (string.IsNullOrEmpty(_workingConfig.Function23)) _workingConfig.Function23 = "RMS";
                if (string.IsNullOrEmpty(_workingConfig.Function24)) _workingConfig.Function24 = "P-P";

                // ✅ Configuration d'affichage depuis le cache
                GlobalDecimalPlaces = cache.GlobalDecimalPlaces;

                // Notifier l'interface
                OnPropertyChanged(nameof(SampleRate));
                // Same notification list as CancelChanges, raised after the working copy has been
                // replaced.
                OnPropertyChanged(nameof(SamplesPerChannel));
                OnPropertyChanged(nameof(BufferSize));
                OnPropertyChanged(nameof(MasterTaskEnabled));
                OnPropertyChanged(nameof(SaveBackupFile));
                OnPropertyChanged(nameof(BackupFrequency));
                OnPropertyChanged(nameof(SelectedTask));
                OnPropertyChanged(nameof(SelectedFunction1));
                OnPropertyChanged(nameof(SelectedFunction2));
                OnPropertyChanged(nameof(SelectedFunction3));
                OnPropertyChanged(nameof(SelectedFunction4));
                OnPropertyChanged(nameof(SelectedFunction5));
                OnPropertyChanged(nameof(SelectedFunction6));
                OnPropertyChanged(nameof(SelectedFunction7));
                OnPropertyChanged(nameof(SelectedFunction8));
                OnPropertyChanged(nameof(SelectedFunction9));
                OnPropertyChanged(nameof(SelectedFunction10));
                OnPropertyChanged(nameof(SelectedFunction11));
                OnPropertyChanged(nameof(SelectedFunction12));
                OnPropertyChanged(nameof(SelectedFunction13));
                OnPropertyChanged(nameof(SelectedFunction14));
                OnPropertyChanged(nameof(SelectedFunction15));
                OnPropertyChanged(nameof(SelectedFunction16));
                OnPropertyChanged(nameof(SelectedFunction17));
                OnPropertyChanged(nameof(SelectedFunction18));
                OnPropertyChanged(nameof(SelectedFunction19));
                OnPropertyChanged(nameof(SelectedFunction20));
                OnPropertyChanged(nameof(SelectedFunction21));
                OnPropertyChanged(nameof(SelectedFunction22));
                OnPropertyChanged(nameof(SelectedFunction23));
                OnPropertyChanged(nameof(SelectedFunction24));

                // Cleared after the precision setter above, which had marked the panel dirty.
                HasUnsavedChanges = false;
            }
            catch (Exception)
            {
                // SetDefaultValues writes into whatever working copy exists at this point. It does
                // not touch the snapshot or clear the dirty flag.
                SetDefaultValues();
            }
        }

        /// <summary>
        /// Marque la configuration comme modifiée
        /// </summary>
        private void MarkAsDirty()
        {
            // Called by every editable setter only after a real change, so merely reading or
            // re-assigning equal values never sets the flag.
            HasUnsavedChanges = true;
        }

        #endregion

        #region Fonctions Propriétés avec MarkAsDirty

        /// <summary>
        /// Every acquisition property below follows one pattern: read and write the working copy
        /// directly, then notify and mark dirty only on a real change. Nothing is range-checked
        /// here; Validate runs at apply time.
        /// </summary>
        public int SampleRate
        {
            get => _workingConfig.SampleRate;
            set
            {
                if (_workingConfig.SampleRate != value)
                {
                    _workingConfig.SampleRate = value;
                    OnPropertyChanged(nameof(SampleRate));
                    MarkAsDirty();
                }
            }
        }

        public int SamplesPerChannel
        {
            get => _workingConfig.SamplesPerChannel;
            set
            {
                if (_workingConfig.SamplesPerChannel != value)
                {
                    _workingConfig.SamplesPerChannel = value;
                    OnPropertyChanged(nameof(SamplesPerChannel));
                    MarkAsDirty();
                }
            }
        }

        public int BufferSize
        {
            get => _workingConfig.BufferSize;
            set
            {
                if (_workingConfig.BufferSize != value)
                {
                    _workingConfig.BufferSize = value;
                    OnPropertyChanged(nameof(BufferSize));
                    MarkAsDirty();
                }
            }
        }

        public bool SaveBackupFile
        {
            get => _workingConfig.SaveBackupFile;
            set
            {
                if (_workingConfig.SaveBackupFile != value)
                {
                    _workingConfig.SaveBackupFile = value;
                    OnPropertyChanged(nameof(SaveBackupFile));
                    MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Checked by Validate only while SaveBackupFile is true, so any value passes when backup
        /// is off.
        /// </summary>
        public double BackupFrequency
        {
            get => _workingConfig.BackupFrequency;
            set
            {
                if (_workingConfig.BackupFrequency != value)
                {
                    _workingConfig.BackupFrequency = value;
                    OnPropertyChanged(nameof(BackupFrequency));
                    MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Part of acquisitionChanged, so toggling it forces the full task and channel check on
        /// apply.
        /// </summary>
        public bool MasterTaskEnabled
        {
            get => _workingConfig.MasterTaskEnabled;
            set
            {
                if (_workingConfig.MasterTaskEnabled != value)
                {
                    _workingConfig.MasterTaskEnabled = value;
                    OnPropertyChanged(nameof(MasterTaskEnabled));
                    MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Get-only instance that LoadAvailableTasks clears and refills, so bindings keep the same
        /// collection. ApplyChangesAsync checks the selected task against it.
        /// </summary>
        public ObservableCollection<string> AvailableTasks { get; } = new ObservableCollection<string>();

        public string SelectedTask
        {
            get => _workingConfig.SelectedTask;
            set
            {
                // Unlike the other setters, a change here also starts loading channels right away,
                // before any apply.
                if (_workingConfig.SelectedTask != value)
                {
                    _workingConfig.SelectedTask = value;
                    OnPropertyChanged(nameof(SelectedTask));

                    // ✅ Marquer comme modifié (_workingConfig)
                    MarkAsDirty();

                    // ✅ Charger IMMÉDIATEMENT les nouveaux canaux et notifier les charts
                    _ = OnSelectedTaskChangedAsync(value);
                }
            }
        }

        /// <summary>
        /// Started fire-and-forget from the setter. Its own try/catch reports failures in a dialog
        /// so no exception escapes the discarded task. A null or empty name returns at once and
        /// leaves the cache alone.
        /// </summary>
        private async Task OnSelectedTaskChangedAsync(string? newTaskName)
        {
            if (string.IsNullOrEmpty(newTaskName)) return;

            try
            {
                // On success the unified cache switches to the new task immediately, so cache
                // listeners follow the selection even if the edit is later cancelled.
                // CancelChanges restores SelectedTask in the working copy but makes no
                // SetCurrentTask call.
                var channels = await _channelCache.GetChannelsForTaskAsync(newTaskName);

                // ✅ Notifier le cache unifié → tous les charts/events seront mis à jour
                _unifiedCache.SetCurrentTask(newTaskName, channels);
                // The full settings reload runs only after the new task is set, so it sees that
                // task.
                await _unifiedCache.LoadFullSettingsAsync();  // Ce rappel notifie tout

                Helpers.DebugHelper.Log(Helpers.DebugLevel.Info, nameof(TaskAndSampleRateViewModel),
                    $"✅ Tâche changée : {newTaskName} ({channels.Count} canaux) – Charts notifiés");
            }
            catch (Exception ex)
            {
                Helpers.DebugHelper.LogException(nameof(TaskAndSampleRateViewModel), ex,
                    $"Erreur lors du changement de tâche vers '{newTaskName}'");
                _dialogService?.ShowError($"Impossible de charger les canaux pour la tâche '{newTaskName}'.\n{ex.Message}", "Erreur");
            }
        }

        /// <summary>
        /// Indique si un rafraîchissement est en cours
        /// </summary>
        public bool IsRefreshing
        {
            // Set and cleared by RefreshTasksAsync around its work.
            get => _isRefreshing;
            set => SetProperty(ref _isRefreshing, value);
        }

        /// <summary>
        /// Info sur la dernière actualisation
        /// </summary>
        public string LastRefreshInfo
        {
            get
            {
                // Before the task cache has initialized, a fixed text is shown. Afterwards the
                // time is formatted on a 24-hour clock, e.g. 14:05:09.
                if (!_taskCacheService.IsInitialized)
                    return "Cache non initialisé";

                return $"Dernière actualisation: {_taskCacheService.LastRefreshed:HH:mm:ss}";
            }
        }
        /// <summary>
        /// Default precision of 4 until LoadFromCache copies the stored value.
        /// </summary>
        private int _globalDecimalPlaces = 4; // ✅ Valeur par défaut

        // ✅ PROPRIÉTÉS POUR FUNCTION1-24 AVEC MARKASDIRTY

        public string SelectedFunction1
        {
            // Slot properties map one-to-one onto Function1 to Function24 of the working copy.
            // They use the same change-check, notify and dirty pattern as the acquisition
            // properties, and none of them starts any recalculation.
            get => _workingConfig.Function1;
            set
            {
                if (_workingConfig.Function1 != value)
                {
                    _workingConfig.Function1 = value;
                    OnPropertyChanged(nameof(SelectedFunction1));
                    MarkAsDirty();
                }
            }
        }

        public string SelectedFunction2
        {
            get => _workingConfig.Function2;
            set
            {
                if (_workingConfig.Function2 != value)
                {
                    _workingConfig.Function2 = value;
                    OnPropertyChanged(nameof(SelectedFunction2));
                    MarkAsDirty();
                }
            }
        }

        public string SelectedFunction3
        {
            get => _workingConfig.Function3;
            set
            {
                if (_workingConfig.Function3 != value)
                {
                    _workingConfig.Function3 = value;
                    OnPropertyChanged(nameof(SelectedFunction3));
                    MarkAsDirty();
                }
            }
        }
        /// <summary>
        /// Same behaviour as slots 1 to 3 in compact form. The name passed to OnPropertyChanged has
        /// to match the property, or the view's binding for that slot stops updating.
        /// </summary>
        public string SelectedFunction4
        {
            get => _workingConfig.Function4;
            set { if (_workingConfig.Function4 != value) { _workingConfig.Function4 = value; OnPropertyChanged(nameof(SelectedFunction4)); MarkAsDirty(); } }
        }

        public string SelectedFunction5
        {
            get => _workingConfig.Function5;
            set { if (_workingConfig.Function5 != value) { _workingConfig.Function5 = value; OnPropertyChanged(nameof(SelectedFunction5)); MarkAsDirty(); } }
        }

        public string SelectedFunction6
        {
            get => _workingConfig.Function6;
            set { if (_workingConfig.Function6 != value) { _workingConfig.Function6 = value; OnPropertyChanged(nameof(SelectedFunction6)); MarkAsDirty(); } }
        }

        public string SelectedFunction7
        {
            get => _workingConfig.Function7;
            set { if (_workingConfig.Function7 != value) { _workingConfig.Function7 = value; OnPropertyChanged(nameof(SelectedFunction7)); MarkAsDirty(); } }
        }

        public string SelectedFunction8
        {
            get => _workingConfig.Function8;
            set { if (_workingConfig.Function8 != value) { _workingConfig.Function8 = value; OnPropertyChanged(nameof(SelectedFunction8)); MarkAsDirty(); } }
        }

        public string SelectedFunction9
        {
            get => _workingConfig.Function9;
            set { if (_workingConfig.Function9 != value) { _workingConfig.Function9 = value; OnPropertyChanged(nameof(SelectedFunction9)); MarkAsDirty(); } }
        }

        public string SelectedFunction10
        {
            get => _workingConfig.Function10;
            set { if (_workingConfig.Function10 != value) { _workingConfig.Function10 = value; OnPropertyChanged(nameof(SelectedFunction10)); MarkAsDirty(); } }
        }

        public string SelectedFunction11
        {
            get => _workingConfig.Function11;
            set { if (_workingConfig.Function11 != value) { _workingConfig.Function11 = value; OnPropertyChanged(nameof(SelectedFunction11)); MarkAsDirty(); } }
        }

        public string SelectedFunction12
        {
            get => _workingConfig.Function12;
            set { if (_workingConfig.Function12 != value) { _workingConfig.Function12 = value; OnPropertyChanged(nameof(SelectedFunction12)); MarkAsDirty(); } }
        }

        public string SelectedFunction13
        {
            get => _workingConfig.Function13;
            set { if (_workingConfig.Function13 != value) { _workingConfig.Function13 = value; OnPropertyChanged(nameof(SelectedFunction13)); MarkAsDirty(); } }
        }

        public string SelectedFunction14
        {
            get => _workingConfig.Function14;
            set { if (_workingConfig.Function14 != value) { _workingConfig.Function14 = value; OnPropertyChanged(nameof(SelectedFunction14)); MarkAsDirty(); } }
        }

        public string SelectedFunction15
        {
            get => _workingConfig.Function15;
            set { if (_workingConfig.Function15 != value) { _workingConfig.Function15 = value; OnPropertyChanged(nameof(SelectedFunction15)); MarkAsDirty(); } }
        }

        public string SelectedFunction16
        {
            get => _workingConfig.Function16;
            set { if (_workingConfig.Function16 != value) { _workingConfig.Function16 = value; OnPropertyChanged(nameof(SelectedFunction16)); MarkAsDirty(); } }
        }

        public string SelectedFunction17
        {
            get => _workingConfig.Function17;
            set { if (_workingConfig.Function17 != value) { _workingConfig.Function17 = value; OnPropertyChanged(nameof(SelectedFunction17)); MarkAsDirty(); } }
        }

        public string SelectedFunction18
        {
            get => _workingConfig.Function18;
            set { if (_workingConfig.Function18 != value) { _workingConfig.Function18 = value; OnPropertyChanged(nameof(SelectedFunction18)); MarkAsDirty(); } }
        }

        public string SelectedFunction19
        {
            get => _workingConfig.Function19;
            set { if (_workingConfig.Function19 != value) { _workingConfig.Function19 = value; OnPropertyChanged(nameof(SelectedFunction19)); MarkAsDirty(); } }
        }

        public string SelectedFunction20
        {
            get => _workingConfig.Function20;
            set { if (_workingConfig.Function20 != value) { _workingConfig.Function20 = value; OnPropertyChanged(nameof(SelectedFunction20)); MarkAsDirty(); } }
        }

        public string SelectedFunction21
        {
            get => _workingConfig.Function21;
            set { if (_workingConfig.Function21 != value) { _workingConfig.Function21 = value; OnPropertyChanged(nameof(SelectedFunction21)); MarkAsDirty(); } }
        }

        public string SelectedFunction22
        {
            get => _workingConfig.Function22;
            set { if (_workingConfig.Function22 != value) { _workingConfig.Function22 = value; OnPropertyChanged(nameof(SelectedFunction22)); MarkAsDirty(); } }
        }

        public string SelectedFunction23
        {
            get => _workingConfig.Function23;
            set { if (_workingConfig.Function23 != value) { _workingConfig.Function23 = value; OnPropertyChanged(nameof(SelectedFunction23)); MarkAsDirty(); } }
        }

        /// <summary>
        /// Last slot. ApplyChangesAsync, CancelChanges, LoadFromCache and
        /// InitializeDefaultFunctions each list all 24 slots, so adding a slot means extending each
        /// of those lists.
        /// </summary>
        public string SelectedFunction24
        {
            get => _workingConfig.Function24;
            set { if (_workingConfig.Function24 != value) { _workingConfig.Function24 = value; OnPropertyChanged(nameof(SelectedFunction24)); MarkAsDirty(); } }
        }
        #endregion

        #region Commandes
        /// <summary>
        /// Reloads task names and the current task's channels; its CanExecute is false while
        /// IsRefreshing is true.
        /// </summary>
        public ICommand RefreshTasksCommand { get; }
        /// <summary>
        /// Discards edits by reloading everything from the unified cache.
        /// </summary>
        public ICommand RestoreSavedTaskCommand { get; }
        /// <summary>
        /// Receives the owning Window as its command parameter.
        /// </summary>
        public ICommand EditGlobalDigitsCommand { get; private set; }

        // ✅ MÉTHODE POUR ÉDITER LA PRÉCISION
        private void EditGlobalDecimalPlaces(Window parentWindow)
        {
            // Any exception while building or showing the input window is reported as an error
            // dialog, and the precision stays unchanged.
            try
            {
                // The input window opens with the current precision as its text. A null parent
                // falls back to the application main window so the dialog still centres on a
                // window.
                var inputWindow = new CustomInputWindow(
                    "Précision d'affichage globale",
                    "Nombre de décimales pour les valeurs affichées (0-6):",
                    _dialogService,
                    Views.CustomMessageWindows.InputType.Integer,
                    GlobalDecimalPlaces.ToString())
                {
                    // ✅ Fenêtre principale si aucun parent n'est fourni
                    Owner = parentWindow ?? Application.Current.MainWindow,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner  // ✅ Centré sur parent
                };

                // ShowDialog returns a nullable bool, and only an explicit true is accepted, so
                // closing the window leaves the precision as it was.
                if (inputWindow.ShowDialog() == true)
                {
                    // Accepts 0 to 6 inclusive: '3' sets 3, while '7', '-1' or '2.5' show the
                    // information message and keep the old value. A valid value only marks the
                    // panel dirty; it reaches the cache at apply.
                    if (int.TryParse(inputWindow.InputText, out int value) && value >= 0 && value <= 6)
                    {
                        GlobalDecimalPlaces = value;
                    }
                    else
                    {
                        _dialogService?.ShowInfo("Veuillez entrer un nombre entier entre 0 et 6.", "Information");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the input window are shown, not rethrown, so the command never
                // fails.
                _dialogService?.ShowError($"Erreur: {ex.Message}", "Error");
            }
        }

        // ✅ NOUVELLE MÉTHODE POUR NOTIFIER MAINWINDOW
        private void NotifyGlobalDigitsChanged()
        {
            // Both routes run, first the event and then the main window's view model. An exception
            // from either is swallowed, so it cannot fail the apply that called this.
            try
            {
                // ✅ MÉTHODE 1 : Event Handler
                GlobalDigitsChanged?.Invoke(this, GlobalDecimalPlaces);

                // ✅ MÉTHODE 2 : Mise à jour directe du ViewModel de la fenêtre principale
                var mainWindowViewModel = Application.Current.MainWindow?.DataContext as MainWindowViewModel;
                // Acts only when the main window's DataContext is a MainWindowViewModel; otherwise
                // the event is the sole route.
                mainWindowViewModel?.UpdateGlobalDecimalPlaces(GlobalDecimalPlaces);
            }
            catch (Exception) { }
        }

        // ✅ ÉVÉNEMENT POUR NOTIFIER LES CHANGEMENTS
        public event EventHandler<int>? GlobalDigitsChanged;



        #endregion

        #region Constructeur

        /// <summary>
        /// Each dependency is required, and a null one throws ArgumentNullException before any
        /// state is built.
        /// </summary>
        public TaskAndSampleRateViewModel(
            IUnifiedCacheService unifiedCache,
            ITaskCacheService taskCacheService,
            IChannelCacheService channelCache,
            IDataAcquisitionService dataAcquisitionService,
            IDialogService dialogService)
        {
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _taskCacheService = taskCacheService ?? throw new ArgumentNullException(nameof(taskCacheService));
            _channelCache = channelCache ?? throw new ArgumentNullException(nameof(channelCache));
            _dataAcquisitionService = dataAcquisitionService ?? throw new ArgumentNullException(nameof(dataAcquisitionService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            // ✅ INITIALISER configurations
            _workingConfig = new TaskAndSampleRateConfig();
            // Both copies must exist before InitializeCollections runs, because
            // InitializeDefaultFunctions writes into the working copy.
            _originalConfig = new TaskAndSampleRateConfig();

            // Initialiser les collections
            InitializeCollections();

            // Charger les tâches disponibles
            LoadAvailableTasks();

            // Initialiser les commandes
            RefreshTasksCommand = new RelayCommand(async () => await RefreshTasksAsync(), () => !IsRefreshing);
            // Restore simply reloads from the cache. The refresh command just above wraps
            // RefreshTasksAsync, whose own guard and handler cover re-entry and errors.
            RestoreSavedTaskCommand = new RelayCommand(RestoreSavedTask);
            // LoadFromCache runs after this, once AvailableTasks is filled, and replaces the
            // defaults just written with the cached values.
            EditGlobalDigitsCommand = new RelayCommand<Window>(EditGlobalDecimalPlaces);

            // Charger les valeurs depuis le cache (inclut les fonctions)
            LoadFromCache();       
        }

        #endregion

        #region Méthodes privées

        /// <summary>
        /// Checks only the sample rate, the buffer size and, when backup is enabled, the backup
        /// frequency against the ApplicationConstants rules. SamplesPerChannel, the task and the
        /// function slots are not checked here.
        /// </summary>
        public bool Validate()
        {
            // Valider le sample rate
            if (!ApplicationConstants.Validation.IsValidSampleRate(_workingConfig.SampleRate))
                return false;

            // Valider le buffer size
            if (!ApplicationConstants.Validation.IsValidBufferSize(_workingConfig.BufferSize))
                return false;

            // Valider la fréquence de backup si activé
            if (_workingConfig.SaveBackupFile && !ApplicationConstants.Validation.IsValidFrequency(_workingConfig.BackupFrequency))
                return false;

            // All applicable checks passed.
            return true;
        }


        /// <summary>
        /// FunctionTypes is built from the ApplicationConstants list of function type names before
        /// the default slots are written.
        /// </summary>
        private void InitializeCollections()
        {
            // Utiliser les types depuis ApplicationConstants
            FunctionTypes = new ObservableCollection<string>(ApplicationConstants.FunctionTypes.AllTypes);
            InitializeDefaultFunctions();
        }

        /// <summary>
        /// Writes the Mean, RMS, P-P cycle into all 24 slots of the working copy unconditionally.
        /// LoadFromCache, by contrast, fills only the empty slots.
        /// </summary>
        private void InitializeDefaultFunctions()
        {
            _workingConfig.Function1 = "Mean"; _workingConfig.Function2 = "RMS"; _workingConfig.Function3 = "P-P";
            _workingConfig.Function4 = "Mean"; _workingConfig.Function5 = "RMS"; _workingConfig.Function6 = "P-P";
            _workingConfig.Function7 = "Mean"; _workingConfig.Function8 = "RMS"; _workingConfig.Function9 = "P-P";
            _workingConfig.Function10 = "Mean"; _workingConfig.Function11 = "RMS"; _workingConfig.Function12 = "P-P";
            _workingConfig.Function13 = "Mean"; _workingConfig.Function14 = "RMS"; _workingConfig.Function15 = "P-P";
            _workingConfig.Function16 = "Mean"; _workingConfig.Function17 = "RMS"; _workingConfig.Function18 = "P-P";
            _workingConfig.Function19 = "Mean"; _workingConfig.Function20 = "RMS"; _workingConfig.Function21 = "P-P";
            _workingConfig.Function22 = "Mean"; _workingConfig.Function23 = "RMS"; _workingConfig.Function24 = "P-P";
        }

        /// <summary>
        /// Charge les tâches disponibles depuis le cache
        /// </summary>
        private void LoadAvailableTasks()
        {
            // Clearing and refilling keeps the same instance, and an empty task cache leaves the
            // list empty.
            AvailableTasks.Clear();

            foreach (var task in _taskCacheService.CachedTasks)
            {
                AvailableTasks.Add(task);
            }
        }

        /// <summary>
        /// Rafraîchit manuellement la liste des tâches
        /// </summary>
        private async Task RefreshTasksAsync()
        {
            // Re-entry guard: a second call while one is running returns at once.
            if (IsRefreshing) return;

            try
            {
                // Set inside the try so the finally below always clears it, even on an early
                // return or an exception.
                IsRefreshing = true;

                // Forcer le rafraîchissement du cache des tâches
                await _taskCacheService.RefreshAsync();

                // Mettre à jour la liste
                LoadAvailableTasks();

                // Rafraîchir aussi les canaux
                string currentTask = SelectedTask ?? _unifiedCache.GetCurrentTaskName();
                // The working selection wins, and the cache's current task name is used only when
                // SelectedTask is null. An empty-string selection is kept as is and then skips the
                // channel refresh.
                if (!string.IsNullOrEmpty(currentTask))
                {
                    // A forced refresh bypasses cached channels. The early return skips
                    // LoadFullSettingsAsync, while finally still clears IsRefreshing.
                    var channels = await _channelCache.ForceRefreshChannelsAsync(currentTask);
                    _unifiedCache.SetCurrentTask(currentTask, channels);
                    return;
                }

                // Reached only when no task name is available from either source.
                await _unifiedCache.LoadFullSettingsAsync();
            }
            catch (Exception ex)
            {
                Helpers.DebugHelper.LogException(nameof(TaskAndSampleRateViewModel), ex,
                    "Erreur lors du rafraîchissement des tâches");
                // Failures are logged and shown, not rethrown, since the command does not observe
                // this task's result.
                _dialogService.ShowError($"Impossible de rafraîchir les tâches.\n{ex.Message}", "Erreur");
            }
            finally
            {
                // Runs on every exit path, re-enabling the refresh command.
                IsRefreshing = false;
            }
        }

        private void RestoreSavedTask()
        {
            // Reloading from the cache discards all unapplied edits, the precision included.
            LoadFromCache();
        }

        private void SetDefaultValues()
        {
            // Fallback used when loading fails: 2000 for sample rate, samples per channel, buffer
            // size and backup frequency, master task on and backup off. GlobalDecimalPlaces,
            // SelectedTask, the snapshot and the dirty flag are left as they were.
            _workingConfig.SampleRate = 2000;
            _workingConfig.SamplesPerChannel = 2000;
            _workingConfig.BufferSize = 2000;
            _workingConfig.MasterTaskEnabled = true;
            _workingConfig.SaveBackupFile = false;
            _workingConfig.BackupFrequency = 2000;
            InitializeDefaultFunctions();
            // An empty property name tells WPF bindings that every property of this object
            // changed.
            OnPropertyChanged(string.Empty);
        }


        #endregion

        #region Nettoyage

        public override void Cleanup()
        {
            // Only delegates to the base implementation.
            base.Cleanup();
        }

        #endregion
    }
}
