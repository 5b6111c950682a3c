/*
 * Base view model for chart windows in a data-acquisition workspace, tying one chart to its
 * services. The constructor registers the chart with the pause manager, subscribes to the cache's
 * settings-loaded and task-changed events and to the project manager's persistence request, and
 * schedules a channel reload when settings are already loaded. ApplySettingsAndSubscriptions turns
 * the settings view model's grid rows into acquisition subscriptions whose data reaches
 * ProcessSignalData, while a dispatcher timer calls UpdateChart; derived charts implement both.
 * Cursor deltas raised by a time renderer become formatted positions and per-channel value
 * collections for the info panel. Settings accepted in the modal dialog rebuild the subscriptions
 * and are later persisted by merging into the cached chart entry. Dispose unregisters from the
 * pause manager and the cache, then runs CleanupAsync, which cancels subscription loops, stops the
 * timer and drops all subscriptions.
 */
using ChartDirector;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models;
using DataAcquisition.Models.Charting;
using DataAcquisition.Models.Charts;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Charts;
using DataAcquisition.Services.Charts.ChartDirector;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Views.Charts;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;


namespace DataAcquisition.ViewModels.Charts.Base
{
    /// <summary>
    /// Derived charts must implement UpdateChart and normally override ProcessSignalData,
    /// RequestChartRedraw and SetZoomModeActive, which here only log or do nothing. Work reached
    /// from the constructor is either non-virtual or queued on the dispatcher, so it runs after
    /// derived constructors finish.
    /// </summary>
    public abstract class BaseChartViewModel : BaseViewModel, IDisposable
    {
        #region Champs Privés
        /// <summary>
        /// Source of per-channel signal subscriptions, and of the IsRunning flag that gates the
        /// zoom, pause and resume commands.
        /// </summary>
        protected readonly IDataAcquisitionService _acquisitionService;
        private bool _isActive = true;
        private double _width = 400;
        private double _height = 200;
        private string _viewportInputUnit = "min";
        /// <summary>
        /// Created only by InitializeUpdateTimer; while it is null, StartUpdateTimer,
        /// StopUpdateTimer and OnActivityChanged leave it alone.
        /// </summary>
        private DispatcherTimer? _updateTimer;
        private bool _isDisposed;
        private string _title;
        private string _chartId;
        private bool _isPlaying;
        private bool _isPaused;
        private bool _isMaximized;
        private bool _isDragging;
        private bool _isResizing;
        private bool _isSelected;
        /// <summary>
        /// Re-entry guard for SafeNotifySettingsChanged: true while NotifySettingsChanged runs, so
        /// a nested call is logged and dropped.
        /// </summary>
        private bool _isNotifyingSettings;
        /// <summary>
        /// True only while OpenSettings applies accepted settings; a second accepted dialog that
        /// reaches that point meanwhile is skipped.
        /// </summary>
        private bool _isApplyingSettings = false;
        private readonly IProjectManagerService _projectManager;

        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IPauseManagerService _pauseManagerService;
        private readonly IDialogService _dialogService;

        // ✅ INITIALISEURS POUR LES PROPRIÉTÉS POSITION ET TAILLE
        private double _xPosition = 0;
        private double _yPosition = 0;
        private int _zIndex = 0;

        // ✅ NOUVEAUX CHAMPS POUR LA GESTION DE L'ÉTAT
        private readonly Dictionary<string, SubscriptionInfo> _activeSubscriptions = new();
        /// <summary>
        /// Cancelled once by CleanupAsync and never replaced, so any later
        /// ApplySettingsAndSubscriptions throws OperationCanceledException when it reaches its
        /// first grid row.
        /// </summary>
        private readonly CancellationTokenSource _cleanupCancellation;

        /// <summary>
        /// Called on every timer tick while the chart is active and not disposed, and after
        /// ReloadChannelsAfterFullSettingsLoaded has rebuilt the subscriptions.
        /// </summary>
        protected abstract void UpdateChart();

        private ChartInfoPanelConfig? _infoPanelConfig;
        private ObservableCollection<CustomInfoItem>? _customInfoItems;

        private CursorInfo? _cursor1;
        private CursorInfo? _cursor2;
        /// <summary>
        /// Set by OnFullSettingsLoaded; the constructor checks it before scheduling an immediate
        /// reload for a cache that is already fully loaded.
        /// </summary>
        private bool _hasReceivedFullSettings;

        // ✅ NEW: Property to control whether the Y-Axis section should be shown
        public virtual bool ShowYAxisSection => true;

        // ✅ NEW: Check if acquisition is running
        protected bool IsAcquisitionRunning => _acquisitionService?.IsRunning ?? false;

        public virtual string ViewportUnit => string.Empty;
        public virtual string ViewportInputUnit
        {
            get => _viewportInputUnit;
            set => SetProperty(ref _viewportInputUnit, value);
        }

        /// <summary>
        /// Indique si le mode Pointer est actif
        /// </summary>
        public bool IsPointerMode
        {
            get => _isPointerMode;
            set => SetProperty(ref _isPointerMode, value);
        }

        /// <summary>
        /// Indique si le mode Zoom In est actif
        /// </summary>
        public bool IsZoomInMode
        {
            get => _isZoomInMode;
            set => SetProperty(ref _isZoomInMode, value);
        }

        /// <summary>
        /// Indique si le mode Zoom Out est actif
        /// </summary>
        public bool IsZoomOutMode
        {
            get => _isZoomOutMode;
            set => SetProperty(ref _isZoomOutMode, value);
        }

        /// <summary>
        /// Texte à afficher pour le bouton Digits
        /// </summary>
        public string DigitsDisplayText
        {
            get => _digitsDisplayText;
            set => SetProperty(ref _digitsDisplayText, value);
        }

        /// <summary>
        /// Tooltip pour le bouton Digits
        /// </summary>
        public string DigitsToolTip
        {
            get => _digitsToolTip;
            set => SetProperty(ref _digitsToolTip, value);
        }
        /// <summary>
        /// Built on first read and reused afterwards, so bindings always see the same command
        /// instance.
        /// </summary>
        public ICommand EditDigitsCommand
        {
            get
            {
                if (_editDigitsCommand == null)
                {
                    _editDigitsCommand = new RelayCommand(ExecuteEditDigits);
                }
                return _editDigitsCommand;
            }
        }
        /// <summary>
        /// Only shows an informational message; when the dialog service is null nothing happens.
        /// </summary>
        private void ExecuteEditDigits()
        {
            _dialogService?.ShowInfo("Edit Digits functionality", "Info");
        }


        private bool _isPointerMode;
        private bool _isZoomInMode = false;
        private bool _isZoomOutMode = false;
        private ICommand? _editDigitsCommand;
        private string _digitsDisplayText = "0";
        private string _digitsToolTip = "Edit Digits";


        private System.Windows.Media.Color _cursor1Color = System.Windows.Media.Color.FromRgb(0x00, 0x78, 0xD7);
        private System.Windows.Media.Color _cursor2Color = System.Windows.Media.Color.FromRgb(0xDC, 0x32, 0x2F);

        public System.Windows.Media.Color Cursor1Color
        {
            get => _cursor1Color;
            set => SetProperty(ref _cursor1Color, value);
        }

        public System.Windows.Media.Color Cursor2Color
        {
            get => _cursor2Color;
            set => SetProperty(ref _cursor2Color, value);
        }

        /// <summary>
        /// Per-channel values at each cursor and their differences. UpdateCursorCollections
        /// replaces an instance when its content changes, while disabling a cursor or
        /// ClearCursorValues empties the existing instance in place.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, double>> _cursor1ChannelValues = new();
        private ObservableCollection<KeyValuePair<string, double>> _cursor2ChannelValues = new();
        private ObservableCollection<KeyValuePair<string, double>> _deltaChannelValues = new();

        /// <summary>
        /// Besides its own name, the setter raises AnyCursorActive and BothCursorsActive so
        /// bindings re-read those flags; the flags themselves only change in UpdateCursorStates.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, double>> Cursor1ChannelValues
        {
            get => _cursor1ChannelValues;
            set
            {
                if (_cursor1ChannelValues != value)
                {
                    _cursor1ChannelValues = value;
                    OnPropertyChanged(nameof(Cursor1ChannelValues));
                    OnPropertyChanged(nameof(AnyCursorActive));
                    OnPropertyChanged(nameof(BothCursorsActive));
                }
            }
        }

        protected IChartRenderer? _renderer;
        /// <summary>
        /// Assigning a different renderer moves the cursor-delta handler: the old renderer is
        /// detached before the field changes and the new one is attached after, so only the current
        /// renderer feeds cursor values. Assigning the same instance does nothing.
        /// </summary>
        public IChartRenderer? Renderer
        {
            get => _renderer;
            protected set
            {
                if (_renderer != value)
                {
                    // Unsubscribe from old renderer
                    if (_renderer != null)
                    {
                        UnsubscribeFromCursorEvents(_renderer);
                    }

                    _renderer = value;
                    OnPropertyChanged(nameof(Renderer));

                    // Subscribe to new renderer
                    if (_renderer != null)
                    {
                        SubscribeToCursorEvents(_renderer);
                    }
                }
            }
        }
        public ObservableCollection<KeyValuePair<string, double>> Cursor2ChannelValues
        {
            get => _cursor2ChannelValues;
            set
            {
                if (_cursor2ChannelValues != value)
                {
                    _cursor2ChannelValues = value;
                    OnPropertyChanged(nameof(Cursor2ChannelValues));
                    OnPropertyChanged(nameof(AnyCursorActive));
                    OnPropertyChanged(nameof(BothCursorsActive));
                }
            }
        }

        public ObservableCollection<KeyValuePair<string, double>> DeltaChannelValues
        {
            get => _deltaChannelValues;
            set
            {
                if (_deltaChannelValues != value)
                {
                    _deltaChannelValues = value;
                    OnPropertyChanged(nameof(DeltaChannelValues));
                }
            }
        }

        /// <summary>
        /// "--" is the placeholder shown whenever a position or delta is not available, and
        /// ClearCursorValues restores it.
        /// </summary>
        private string _cursor1XFormatted = "--";
        private string _cursor2XFormatted = "--";
        private string _deltaXFormatted = "--";
        private bool _anyCursorActive;
        private bool _bothCursorsActive;

        public string Cursor1XFormatted
        {
            get => _cursor1XFormatted;
            set
            {
                if (_cursor1XFormatted != value)
                {
                    _cursor1XFormatted = value;
                    OnPropertyChanged(nameof(Cursor1XFormatted));
                }
            }
        }

        public string Cursor2XFormatted
        {
            get => _cursor2XFormatted;
            set
            {
                if (_cursor2XFormatted != value)
                {
                    _cursor2XFormatted = value;
                    OnPropertyChanged(nameof(Cursor2XFormatted));
                }
            }
        }

        public string DeltaXFormatted
        {
            get => _deltaXFormatted;
            set
            {
                if (_deltaXFormatted != value)
                {
                    _deltaXFormatted = value;
                    OnPropertyChanged(nameof(DeltaXFormatted));
                }
            }
        }

        /// <summary>
        /// Stored flags rather than computed ones: they change only through UpdateCursorStates,
        /// unlike HasActiveCursors, which is evaluated on every read.
        /// </summary>
        public bool AnyCursorActive
        {
            get => _anyCursorActive;
            set
            {
                if (_anyCursorActive != value)
                {
                    _anyCursorActive = value;
                    OnPropertyChanged(nameof(AnyCursorActive));
                }
            }
        }

        public bool BothCursorsActive
        {
            get => _bothCursorsActive;
            set
            {
                if (_bothCursorsActive != value)
                {
                    _bothCursorsActive = value;
                    OnPropertyChanged(nameof(BothCursorsActive));
                }
            }
        }

        #endregion

        #region Propriétés ChartViewer
        /// <summary>
        /// WPFChartViewer - défini par le derived class
        /// </summary>
        protected ChartDirector.WPFChartViewer? ChartViewer
        {
            get;
            private set;
        }

        /// <summary>
        /// Définit le ChartViewer depuis le view
        /// </summary>
        public void SetChartViewer(ChartDirector.WPFChartViewer chartViewer)
        {
            // The view hands its viewer over here; ExecuteResetZoom is the only base code that
            // uses it and skips the viewport reset while it is unset.
            ChartViewer = chartViewer;
        }

        #endregion

        #region Méthodes Virtuelles Zoom

        /// <summary>
        /// Activer/désactiver le mode zoom
        /// </summary>
        public virtual void SetZoomModeActive(bool isActive)
        {
            // Implementation vide - derived classes peuvent override
        }

        #endregion

        #region Méthodes Commands Virtuelles

        /// <summary>
        /// CanExecute pour Export Excel - À surcharger dans les enfants
        /// </summary>
        protected virtual bool CanExportToExcel()
        {
            // The base class always allows the command; derived charts override this to add their
            // own checks.
            return true; // Vérification basique, enfants font la vraie vérification
        }

        /// <summary>
        /// CanExecute pour Export to Image - À surcharger dans les enfants
        /// </summary>
        protected virtual bool CanExecuteExportToImage(object? parameter)
        {
            // Export needs a renderer because ExportChartToFile delegates the file writing to it.
            return _renderer != null;
        }

        /// <summary>
        /// CanExecute pour Zoom to Selection - À surcharger dans les enfants
        /// </summary>
        protected virtual bool CanExecuteZoomToSelection(object? parameter)
        {
            return _renderer != null;
        }

        /// <summary>
        /// CanExecute pour Zoom In - À surcharger dans les enfants
        /// </summary>
        protected virtual bool CanExecuteZoom(object? parameter)
        {
            // Requires both a renderer and running acquisition. WPF does not observe IsRunning, so
            // the button state only refreshes after InvalidateAcquisitionCommands or a general
            // command requery.
            return _renderer != null && IsAcquisitionRunning;
        }

        /// <summary>
        /// CanExecute pour Reset Zoom - À surcharger dans les enfants
        /// </summary>
        protected virtual bool CanExecuteResetZoom(object? parameter)
        {
            return _renderer != null && IsAcquisitionRunning;
        }

        #endregion

        #region Méthodes ExecuteXXX Virtuelles (Implémentation de Base)

        /// <summary>
        /// Exécute export Excel - À surcharger si besoin
        /// </summary>
        protected virtual async Task ExecuteExportToExcelAsync()
        {
            // The base Excel export only announces that the feature is not available.
            await _dialogService.ShowInfoAsync(
                "Excel export feature is coming soon.\n\nThis functionality will be available in a future update.",
                "Coming Soon"
            );
        }

        /// <summary>
        /// Exécute export to image - Implémentation de base interactive
        /// Les enfants peuvent surcharger ou utiliser cette implémentation
        /// </summary>
        protected virtual void ExecuteExportToImage(object? parameter)
        {
            // Générer un nom de fichier par défaut basé sur le titre et la date
            string defaultFileName = string.IsNullOrEmpty(Title)
                ? "Chart"
                : Regex.Replace(Title, @"[^\w\-]", "_"); // Remplacer caractères spéciaux

            // Configurer la boîte de dialogue
            var dialog = new SaveFileDialog
            {
                Title = "Export Chart",
                Filter = "PNG Image|*.png|JPEG Image|*.jpg|PDF Document|*.pdf|SVG Vector|*.svg|GIF Image|*.gif|BMP Image|*.bmp",
                FilterIndex = 1, // PNG par défaut
                FileName = $"{defaultFileName}_{DateTime.Now:yyyyMMdd_HHmmss}",
                DefaultExt = ".png"
            };

            // Afficher le dialogue
            if (dialog.ShowDialog() == true)
            {
                // The suggested name replaces every character that is not a word character or a
                // hyphen with an underscore, so a title "Temp A/B" becomes "Temp_A_B", followed by
                // the local time as yyyyMMdd_HHmmss. Cancelling the dialog skips the export
                // entirely, and any exception thrown while exporting is shown in an error dialog
                // instead of propagating.
                try
                {
                    // Exporter le chart vers le fichier sélectionné
                    if (ExportChartToFile(dialog.FileName))
                    {
                        _dialogService.ShowInfo(
                            $"Chart exported successfully:\n{dialog.FileName}",
                            "Success"
                        );
                    }
                    else
                    {
                        // A false return from the base ExportChartToFile means there was no
                        // renderer.
                        _dialogService.ShowError($"No chart to export.", "Export Error");
                    }
                }
                catch (Exception ex)
                {
                    _dialogService.ShowError($"Error during export: {ex.Message}", "Export Error");
                }
            }
        }

        /// <summary>
        /// Exécute reset zoom - À surcharger si besoin
        /// </summary>
        protected virtual void ExecuteResetZoom(object? parameter)
        {
            // ✅ LOGIQUE CANVAS : Resetter aux limites du canvas
            if (ChartViewer != null)
            {
                // Resetter le viewport aux valeurs canvas (0-1)
                ChartViewer.ViewPortLeft = 0;
                // Viewport values are fractions of the full chart range, so left and top 0 with
                // width and height 1 show everything. The call that follows asks the ChartDirector
                // viewer to apply the new viewport with a chart update and without an image-map
                // update.
                ChartViewer.ViewPortTop = 0;
                ChartViewer.ViewPortWidth = 1.0;
                ChartViewer.ViewPortHeight = 1.0;

                // Forcer la mise à jour
                ChartViewer.updateViewPort(true, false);
            }

            // Désactiver tous les modes zoom
            IsZoomInMode = false;
            // Leaving zoom always returns the toolbar to pointer mode, keeping exactly one of the
            // three mode flags set.
            IsZoomOutMode = false;
            IsPointerMode = true;

            // ✅ Désactiver le mode rubber band
            if (_renderer != null)
            {
                // Called only when a renderer exists; the base implementation of SetZoomModeActive
                // is empty.
                SetZoomModeActive(false);
            }
        }

        /// <summary>
        /// Exécute zoom in - À surcharger si besoin
        /// </summary>
        protected virtual void ExecuteZoomIn(object? parameter)
        {
            // Zoom in and zoom out both pass true to SetZoomModeActive, so an override can tell
            // them apart only by the mode flags, which are set before the call.
            IsZoomInMode = true;
            IsZoomOutMode = false;
            IsPointerMode = false;

            // Activer le mode rubber band dans le renderer
            SetZoomModeActive(true);
        }

        /// <summary>
        /// Exécute zoom out - À surcharger si besoin  
        /// </summary>
        protected virtual void ExecuteZoomOut(object? parameter)
        {
            IsZoomOutMode = true;
            IsZoomInMode = false;
            IsPointerMode = false;

            // Activer le mode rubber band dans le renderer
            SetZoomModeActive(true);
        }

        /// <summary>
        /// Exporte le chart vers un fichier. Peut être surchargé pour personnalisation.
        /// </summary>
        /// <param name="filePath">Chemin complet du fichier</param>
        /// <returns>True si export réussi, False sinon</returns>
        protected virtual bool ExportChartToFile(string filePath)
        {
            // With no renderer the export reports failure, and ExecuteExportToImage shows "No
            // chart to export".
            if (_renderer == null)
                return false;

            // The format argument is always "png" here, whatever extension the user picked in the
            // dialog; only the file path carries that extension.
            return _renderer.Export(filePath, "png");
        }

        /// <summary>
        /// Exécute zoom to selection - À surcharger si besoin
        /// </summary>
        protected virtual void ExecuteZoomToSelection(object? parameter)
        {
            // Zoom to selection only shows an informational message in the base class.
            _dialogService.ShowInfo(
                "Zoom to selection feature is coming soon.\n\nThis functionality will be available in a future update.",
                "Coming Soon"
            );
        }

        #endregion

        #region ===== INTÉGRATION COMPLÈTE DES CURSEURS =====

        /// <summary>
        /// S'abonne aux événements de mise à jour des deltas de curseurs
        /// </summary>
        public void SubscribeToCursorEvents(IChartRenderer renderer)
        {
            // Renderers that are not ITimeChartRenderer are ignored. Each call adds one more
            // handler, so calling it twice for one renderer delivers every delta twice; the
            // Renderer setter calls it once per assignment.
            if (renderer == null) return;

            // ✅ S'abonner à l'événement des deltas de curseurs
            if (renderer is ITimeChartRenderer timeRenderer)
            {
                timeRenderer.CursorDeltasChanged += OnCursorDeltasChanged;

                DebugHelper.Log(
                    DebugLevel.Debug,
                    GetType().Name,
                    $"✅ Abonné aux événements curseurs pour chart {ChartId}"
                );
            }
        }

        /// <summary>
        /// Se désabonne des événements de curseurs
        /// </summary>
        public void UnsubscribeFromCursorEvents(IChartRenderer renderer)
        {
            if (renderer == null) return;

            if (renderer is ITimeChartRenderer timeRenderer)
            {
                // Removes one handler instance, matching one earlier SubscribeToCursorEvents call.
                timeRenderer.CursorDeltasChanged -= OnCursorDeltasChanged;

                DebugHelper.Log(
                    DebugLevel.Debug,
                    GetType().Name,
                    $"✅ Désabonné des événements curseurs pour chart {ChartId}"
                );
            }
        }

        /// <summary>
        /// ✅ CALLBACK : Réception des deltas depuis le renderer
        /// Met à jour l'affichage dans RightInfoPanel
        /// </summary>
        private void OnCursorDeltasChanged(object? sender, CursorDeltaData deltaData)
        {
            // Vérifier que l'événement concerne ce chart
            if (deltaData.ChartId != ChartId) return;

            // Invoquer sur le thread UI
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Deltas tagged with another chart's id are dropped before this point.
                // Dispatcher.Invoke runs the update synchronously on the UI thread, so the thread
                // raising the event waits until the info panel values are set.
                UpdateCursorDisplay(deltaData);
            });
        }

        /// <summary>
        /// Met à jour l'affichage des curseurs dans RightInfoPanel
        /// </summary>
        private void UpdateCursorDisplay(CursorDeltaData deltaData)
        {
            // Si aucun curseur n'est actif, ne rien faire
            if (!IsCursor1Enabled && !IsCursor2Enabled)
                return;

            // ✅ Mise à jour des valeurs "Position" (temps)
            Cursor1XFormatted = FormatCursorValue(deltaData.Cursor1X);
            // Both positions are formatted whenever at least one cursor is enabled, even if the
            // other one is off.
            Cursor2XFormatted = FormatCursorValue(deltaData.Cursor2X);

            // ✅ Mise à jour du delta global
            if (IsCursor1Enabled && IsCursor2Enabled)
            {
                // The global delta is only meaningful with two cursors; otherwise the placeholder
                // is shown.
                DeltaXFormatted = FormatDeltaValue(deltaData.DeltaX);
            }
            else
            {
                DeltaXFormatted = "--";
            }

            // ✅ Mise à jour des collections de valeurs
            UpdateCursorCollections(deltaData);

            // ✅ Mise à jour des flags
            UpdateCursorStates();
        }

        /// <summary>
        /// ✅ Met à jour les collections de valeurs des curseurs
        /// IMPORTANT : Ne met à jour QUE les curseurs actifs
        /// </summary>
        private void UpdateCursorCollections(CursorDeltaData deltaData)
        {
            // ============= CURSOR 1 =============
            if (IsCursor1Enabled && deltaData.Cursor1Values.Count > 0)
            {
                // A new sorted collection is assigned only when it differs from the current one by
                // key or by more than 0.0001 in value; this keeps the setter's change
                // notifications from firing on every identical delta event.
                var newCollection = ConvertToObservableCollection(deltaData.Cursor1Values);
                if (!CollectionsAreEqual(Cursor1ChannelValues, newCollection))
                {
                    Cursor1ChannelValues = newCollection;
                }
            }
            else if (Cursor1ChannelValues.Count > 0)
            {
                // A disabled cursor or an empty value set empties the existing collection in place
                // instead of assigning a new one.
                Cursor1ChannelValues.Clear();
            }

            // ============= CURSOR 2 =============
            if (IsCursor2Enabled && deltaData.Cursor2Values.Count > 0)
            {
                var newCollection = ConvertToObservableCollection(deltaData.Cursor2Values);
                if (!CollectionsAreEqual(Cursor2ChannelValues, newCollection))
                {
                    Cursor2ChannelValues = newCollection;
                }
            }
            else if (Cursor2ChannelValues.Count > 0)
            {
                Cursor2ChannelValues.Clear();
            }

            // ============= DELTA =============
            if (IsCursor1Enabled && IsCursor2Enabled && deltaData.ChannelDeltas.Count > 0)
            {
                // Per-channel differences are shown only while both cursors are enabled and the
                // renderer sent at least one delta.
                var newCollection = ConvertToObservableCollection(deltaData.ChannelDeltas);
                if (!CollectionsAreEqual(DeltaChannelValues, newCollection))
                {
                    DeltaChannelValues = newCollection;
                }
            }
            else if (DeltaChannelValues.Count > 0)
            {
                DeltaChannelValues.Clear();
            }
        }

        /// <summary>
        /// Order-sensitive comparison: keys must match position by position and values may differ
        /// by at most 0.0001. For example ("A", 1.00001) and ("A", 1.00005) count as equal, while
        /// ("A", 1.0) and ("A", 1.0002) do not. Both sides come sorted by key from
        /// ConvertToObservableCollection, so positions line up.
        /// </summary>
        private bool CollectionsAreEqual(
            ObservableCollection<KeyValuePair<string, double>> collection1,
            ObservableCollection<KeyValuePair<string, double>> collection2)
        {
            if (collection1.Count != collection2.Count)
                return false;

            for (int i = 0; i < collection1.Count; i++)
            {
                if (collection1[i].Key != collection2[i].Key ||
                    Math.Abs(collection1[i].Value - collection2[i].Value) > 0.0001)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Met à jour les flags AnyCursorActive et BothCursorsActive
        /// </summary>
        private void UpdateCursorStates()
        {
            // Recomputed from the cursors' enabled state rather than from the collections, so
            // after one cursor is disabled AnyCursorActive can stay true.
            AnyCursorActive = IsCursor1Enabled || IsCursor2Enabled;
            BothCursorsActive = IsCursor1Enabled && IsCursor2Enabled;
        }

        /// <summary>
        /// ✅ Convertit un Dictionary en ObservableCollection de KeyValuePair
        /// </summary>
        private ObservableCollection<KeyValuePair<string, double>> ConvertToObservableCollection(
            Dictionary<string, double> dict)
        {
            // A null or empty dictionary yields an empty collection; otherwise entries are sorted
            // by channel name with the default string comparer, so channel rows keep a stable
            // order from one event to the next.
            var collection = new ObservableCollection<KeyValuePair<string, double>>();

            if (dict != null && dict.Count > 0)
            {
                // Trier par nom de canal pour affichage cohérent
                foreach (var kvp in dict.OrderBy(kv => kv.Key))
                {
                    collection.Add(new KeyValuePair<string, double>(
                        kvp.Key,
                        kvp.Value
                    ));
                }
            }

            return collection;
        }

        /// <summary>
        /// Formate une valeur de curseur en Position (Time)
        /// </summary>
        private string FormatCursorValue(double value)
        {
            // Formater selon l'ordre de grandeur
            if (Math.Abs(value) < 0.000001)
                return $"{value * 1e9:F1} ns";
            else if (Math.Abs(value) < 0.001)
                return $"{value * 1e6:F1} µs";
            else if (Math.Abs(value) < 0.1)
                return $"{value * 1000:F3} ms";
            else if (Math.Abs(value) < 10)
                return $"{value:F4} s";
            else
                return $"{value:F2} s";
        }

        /// <summary>
        /// Formate un delta en Position (Time)
        /// </summary>
        private string FormatDeltaValue(double delta)
        {
            // Same magnitude bands as FormatCursorValue: below 1e-6 in ns, below 1e-3 in µs, below
            // 0.1 in ms with three decimals, below 10 in s with four decimals, otherwise in s with
            // two. For example 0.0005 gives "500.0 µs", 0.05 gives "50.000 ms", -0.05 gives
            // "-50.000 ms", 2.5 gives "2.5000 s" and 12.3 gives "12.30 s"; zero falls into the ns
            // band as "0.0 ns".
            if (Math.Abs(delta) < 0.000001)
                return $"{delta * 1e9:F1} ns";
            else if (Math.Abs(delta) < 0.001)
                return $"{delta * 1e6:F1} µs";
            else if (Math.Abs(delta) < 0.1)
                return $"{delta * 1000:F3} ms";
            else if (Math.Abs(delta) < 10)
                return $"{delta:F4} s";
            else
                return $"{delta:F2} s";
        }

        /// <summary>
        /// ✅ Efface toutes les valeurs de curseurs
        /// </summary>
        public void ClearCursorValues()
        {
            // Resets all three texts and empties all three collections in place, whichever cursor
            // triggered it; the next delta event refills the cursor that is still enabled.
            Cursor1XFormatted = "--";
            Cursor2XFormatted = "--";
            DeltaXFormatted = "--";

            Cursor1ChannelValues.Clear();
            Cursor2ChannelValues.Clear();
            DeltaChannelValues.Clear();

            UpdateCursorStates();
        }

        #endregion

        // ============= PROPRIÉTÉS POUR LE PANNEAU D'INFORMATIONS =============

        public InfoPanelState InfoPanelState
        {
            // Built on first read; building it also forces InfoPanelConfig to be created from the
            // current ChartType.
            get
            {
                if (_infoPanelState == null)
                {
                    // Created on first access. The expanded width comes from the panel config for
                    // this chart type, while the collapsed (minimum) and maximum widths are fixed
                    // at 25 and 250.
                    _infoPanelState = new InfoPanelState(
                        defaultWidth: InfoPanelConfig.PanelWidth,
                        minWidth: 25,    
                        maxWidth: 250   
                    );
                }
                return _infoPanelState;
            }
        }

        public ChartInfoPanelConfig InfoPanelConfig
        {
            get
            {
                // Created once from ChartType on first read; a later ChartType change does not
                // rebuild it.
                _infoPanelConfig ??= ChartInfoPanelConfig.CreateForChartType(ChartType);
                return _infoPanelConfig;
            }
        }

        public virtual ObservableCollection<LegendItemViewModel> LegendItems
        {
            get
            {
                // Never returns null, so callers can clear or fill it without checks.
                if (_legendItems == null)
                {
                    _legendItems = new ObservableCollection<LegendItemViewModel>();
                }
                return _legendItems;
            }
        }

        /// <summary>
        /// Created lazily and disabled by default; reading IsCursor1Enabled creates it as a side
        /// effect.
        /// </summary>
        public CursorInfo Cursor1 => _cursor1 ??= new CursorInfo
        {
            CursorId = 1,
            Name = "C1",
            Color = "#FF00FF00", // Green
            IsEnabled = false,
            IsVisible = true
        };

        public CursorInfo Cursor2 => _cursor2 ??= new CursorInfo
        {
            CursorId = 2,
            Name = "C2",
            Color = "#FF0000FF", // Blue
            IsEnabled = false,
            IsVisible = true
        };


        /// <summary>
        /// Enabling or disabling goes through the CursorInfo instance, so Cursor1 and this flag can
        /// never disagree.
        /// </summary>
        public bool IsCursor1Enabled
        {
            get => Cursor1.IsEnabled;
            set
            {
                if (Cursor1.IsEnabled != value)
                {
                    Cursor1.IsEnabled = value;
                    // ✅ NOUVEAU : Vider les valeurs quand le curseur est désactivé
                    if (!value)
                    {
                        // Clears both cursors' values and the delta, not only this cursor's.
                        ClearCursorValues();
                    }

                    // Every property derived from the enabled state is raised by name, because the
                    // computed properties below cannot notify by themselves.
                    OnPropertyChanged(nameof(IsCursor1Enabled));
                    OnPropertyChanged(nameof(ShowCursor1));
                    OnPropertyChanged(nameof(ShowCursorsPanel));
                    OnPropertyChanged(nameof(HasActiveCursors));
                    OnPropertyChanged(nameof(ShowCursorDelta));
                    OnPropertyChanged(nameof(CursorDeltaText));
                    OnPropertyChanged(nameof(Cursor1Tooltip));
                    // The hook runs after the notifications, so an override already sees the
                    // updated bindings when it requests a redraw.
                    OnCursorToggled(1, value);
                }
            }
        }

        public bool IsCursor2Enabled
        {
            get => Cursor2.IsEnabled;
            set
            {
                if (Cursor2.IsEnabled != value)
                {
                    Cursor2.IsEnabled = value;

                    // ✅ NOUVEAU : Vider les valeurs quand le curseur est désactivé
                    if (!value)
                    {
                        ClearCursorValues();
                    }

                    OnPropertyChanged(nameof(IsCursor2Enabled));
                    OnPropertyChanged(nameof(ShowCursor2));
                    OnPropertyChanged(nameof(ShowCursorsPanel));
                    OnPropertyChanged(nameof(HasActiveCursors));
                    OnPropertyChanged(nameof(ShowCursorDelta));
                    OnPropertyChanged(nameof(CursorDeltaText));
                    OnPropertyChanged(nameof(Cursor2Tooltip));
                    OnCursorToggled(2, value);
                }
            }
        }

        // ============= PROPRIÉTÉS CALCULÉES POUR BINDING =============
        public bool HasActiveCursors => IsCursor1Enabled || IsCursor2Enabled;
        /// <summary>
        /// Computed on each read from the cursors' enabled state; the IsCursor setters raise them.
        /// </summary>
        public bool ShowCursorsPanel => HasActiveCursors;
        public bool ShowCursor1 => IsCursor1Enabled;
        public bool ShowCursor2 => IsCursor2Enabled;
        public bool ShowCursorDelta => IsCursor1Enabled && IsCursor2Enabled;

        // Tooltips
        public virtual string Cursor1Tooltip => IsCursor1Enabled
            ? $"Curseur 1: X = {Cursor1.XPosition:F3}"
            : "Activer Curseur 1";

        /// <summary>
        /// Shows the stored position with three decimals, for example "Curseur 2: X = 1.250" for a
        /// position of 1.25.
        /// </summary>
        public virtual string Cursor2Tooltip => IsCursor2Enabled
            ? $"Curseur 2: X = {Cursor2.XPosition:F3}"
            : "Activer Curseur 2 (Delta)";

        /// <summary>
        /// Absolute distance between the stored positions: cursor 1 at 1.2 and cursor 2 at 0.5 give
        /// "Δ = 0.700". Empty unless both cursors are enabled.
        /// </summary>
        public virtual string CursorDeltaText => ShowCursorDelta
            ? $"Δ = {Math.Abs(Cursor2.XPosition - Cursor1.XPosition):F3}"
            : string.Empty;

        /// <summary>
        /// Event appelé lors du toggle des curseurs - Override dans les classes dérivées
        /// </summary>
        protected virtual void OnCursorToggled(int cursorId, bool isEnabled)
        {
            // Base behavior logs the change and asks for a redraw; derived classes that override
            // it keep the redraw only if they call the base.
            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"Curseur {cursorId} {(isEnabled ? "ACTIVÉ" : "DÉSACTIVÉ")} pour '{Title}'");

            // Empty in the base class, so cursor toggles have no visible effect until a derived
            // chart overrides RequestChartRedraw.
            RequestChartRedraw();
        }

        // ============= MÉTHODES POUR LA GESTION DES CURSEURS =============
        /// <summary>
        /// Demande un redraw du chart - sera implémenté dans les classes dérivées
        /// </summary>
        protected virtual void RequestChartRedraw()
        {
            // Implementation vide dans la classe de base
        }

        /// <summary>
        /// Met à jour la position d'un curseur spécifique
        /// </summary>
        public void UpdateCursorPosition(int cursorId, double xPosition)
        {
            // Only ids 1 and 2 are recognised; any other id changes nothing, though the delta text
            // is still re-raised.
            if (cursorId == 1)
            {
                Cursor1.XPosition = xPosition;
                OnPropertyChanged(nameof(Cursor1));
                OnPropertyChanged(nameof(Cursor1Tooltip));
            }
            else if (cursorId == 2)
            {
                Cursor2.XPosition = xPosition;
                OnPropertyChanged(nameof(Cursor2));
                OnPropertyChanged(nameof(Cursor2Tooltip));
            }

            // The delta depends on both positions, so it is re-raised after either cursor moves.
            OnPropertyChanged(nameof(CursorDeltaText));
        }

        public ObservableCollection<CustomInfoItem> CustomInfoItems
        {
            get
            {
                // Seeded once from the panel config on first read; if the collection is cleared
                // later, for example on a task change, the configured items are not added again.
                if (_customInfoItems == null)
                {
                    _customInfoItems = new ObservableCollection<CustomInfoItem>();

                    // Ajouter les items configurés
                    if (InfoPanelConfig.CustomInfoItems != null)
                    {
                        foreach (var item in InfoPanelConfig.CustomInfoItems)
                        {
                            _customInfoItems.Add(item);
                        }
                    }
                }
                return _customInfoItems;
            }
        }

        /// <summary>
        /// These read the panel config on every access; because the config is cached, they stay
        /// fixed for the chart's lifetime.
        /// </summary>
        public bool ShowLegendPanel => InfoPanelConfig.ShowLegend;
        public bool ShowCustomInfoPanel => InfoPanelConfig.ShowCustomInfo;
        public string CustomInfoTitle => InfoPanelConfig.CustomInfoTitle ?? "Info";
        public double InfoPanelWidth => InfoPanelConfig.PanelWidth;
        /// <summary>
        /// A panel width of zero in the chart type's config hides the info panel entirely.
        /// </summary>
        public bool ShowInfoPanel => InfoPanelConfig.PanelWidth > 0;

        // Champ privé
        private InfoPanelState? _infoPanelState;

        // ✅ RÉFÉRENCE AU WORKSPACE POUR LES NOTIFICATIONS DE SETTINGS
        public WorkspaceViewModel WorkspaceViewModel { get; private set; }

        #region Propriétés de Base
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string ChartId
        {
            get => _chartId;
            set => SetProperty(ref _chartId, value);
        }

        /// <summary>
        /// Set from the constructor argument and drives InfoPanelConfig, the role defaults and
        /// GetProcessingTypeForChannel.
        /// </summary>
        public virtual ChartType ChartType { get; protected set; }

        public bool IsActive
        {
            get => _isActive;
            set
            {
                // OnActivityChanged runs only when SetProperty reports an actual change, so
                // re-assigning the same value leaves the timer untouched.
                if (SetProperty(ref _isActive, value))
                {
                    OnActivityChanged();
                }
            }
        }

        public bool IsDisposed => _isDisposed;

        // ✅ ÉTAT
        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                // The icon, tooltip and button colour are computed from IsPlaying, so they are
                // re-raised together.
                if (SetProperty(ref _isPlaying, value))
                {
                    OnPropertyChanged(nameof(PlayPauseIcon));
                    OnPropertyChanged(nameof(PlayPauseToolTip));
                    OnPropertyChanged(nameof(ButtonColor));
                }
            }
        }


        // ✅ ÉTAT - Gérer IsPaused avec timers
        public bool IsPaused
        {
            get => _isPaused;
            set
            {
                if (SetProperty(ref _isPaused, value))
                {
                    DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                        $"Chart '{Title}' - IsPaused = {value}");

                    // Pause and resume commands depend on IsPaused, so WPF is told to requery
                    // CanExecute.
                    CommandManager.InvalidateRequerySuggested();

                    // Pausing calls OnPaused; resuming calls OnBeforeResume and then OnResumed,
                    // always in that order.
                    if (value)
                    {
                        // ======== MISE EN PAUSE ========
                        OnPaused();
                    }
                    else
                    {
                        // ======== REPRISE ========
                        OnBeforeResume();
                        OnResumed();
                    }
                }
            }
        }

        /// <summary>
        /// Empty hook that runs immediately before OnResumed on every resume.
        /// </summary>
        protected virtual void OnBeforeResume()
        {
        }

        public bool IsMaximized
        {
            get => _isMaximized;
            set => SetProperty(ref _isMaximized, value);
        }

        public bool IsDragging
        {
            get => _isDragging;
            set => SetProperty(ref _isDragging, value);
        }

        public bool IsResizing
        {
            get => _isResizing;
            set => SetProperty(ref _isResizing, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public double XPosition
        {
            get => _xPosition;
            set => SetProperty(ref _xPosition, value);
        }

        public double YPosition
        {
            get => _yPosition;
            set => SetProperty(ref _yPosition, value);
        }

        public double Width
        {
            get => _width;
            set => SetProperty(ref _width, value);
        }

        public double Height
        {
            get => _height;
            set => SetProperty(ref _height, value);
        }

        public int ZIndex
        {
            get => _zIndex;
            set => SetProperty(ref _zIndex, value);
        }
        #endregion

        #region Propriétés ViewModel
        public BaseChartSettingsViewModel? SettingsViewModel { get; set; }

        public object? ChartContent { get; set; }
        #endregion

        #region Propriétés UI
        private static readonly SolidColorBrush _blueBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(33, 150, 243));
        private static readonly SolidColorBrush _redBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(244, 67, 54));

        private static readonly Geometry _pauseIcon = Geometry.Parse("M0,0 H6 V14 H0 Z M8,0 H14 V14 H8 Z");
        private static readonly Geometry _playIcon = Geometry.Parse("M5,0 L10,10 L0,10 Z"); // Triangle pour Play
        private static readonly Geometry _stopIcon = Geometry.Parse("M0,0 H14 V14 H0 Z"); // Carré pour Stop

        /// <summary>
        /// The pause bars are shown while playing and the square otherwise; the tooltip and button
        /// brush follow the same flag.
        /// </summary>
        public Geometry PlayPauseIcon => IsPlaying ? _pauseIcon : _stopIcon;
        public string PlayPauseToolTip => IsPlaying ? "Pause" : "Play";
        public SolidColorBrush ButtonColor => IsPlaying ? _blueBrush : _redBrush;
        #endregion

        #region Commands
        /// <summary>
        /// All command properties are assigned by InitializeCommands from the constructor; the
        /// null-forgiving initialisers only cover the moment before that call.
        /// </summary>
        public ICommand TogglePlayCommand { get; private set; } = null!;
        public ICommand StopCommand { get; private set; } = null!;
        public ICommand ToggleMaximizeCommand { get; private set; } = null!;
        public ICommand CloseCommand { get; private set; } = null!;
        public ICommand SettingsCommand { get; private set; } = null!;
        public ICommand ToggleInfoPanelCommand { get; private set; } = null!;

        // ✅ COMMANDES POUR LA BARRE D'OUTILS AUTO
        public ICommand ExportToExcelCommand { get; protected set; } = null!;
        public ICommand ExportToImageCommand { get; protected set; } = null!;
        public ICommand ZoomToSelectionCommand { get; protected set; } = null!;
        public ICommand ResetZoomCommand { get; protected set; } = null!;

        public ICommand ZoomInCommand { get; protected set; } = null!;
        public ICommand ZoomOutCommand { get; protected set; } = null!;

        public ICommand PauseCommand { get; protected set; } = null!;
        public ICommand ResumeCommand { get; protected set; } = null!;

        #endregion

        #region Événements
        /// <summary>
        /// The argument is the chart's id; raised after accepted settings have been applied and
        /// before the workspace is notified.
        /// </summary>
        public event EventHandler<string>? SettingsApplied;

        /// <summary>
        /// Événement déclenché quand le chart veut se fermer
        /// </summary>
        public event EventHandler? CloseRequested;
        #endregion

        /// <summary>
        /// The project manager, cache, pause manager, acquisition service and workspace are
        /// required and throw ArgumentNullException when null; the dialog service is stored as
        /// given.
        /// </summary>
        protected BaseChartViewModel(
            string title,
            ChartType chartType,
            IDataAcquisitionService acquisitionService,
            WorkspaceViewModel workspaceViewModel,
            IDialogService? dialogService,
            IProjectManagerService projectManager,
            IUnifiedCacheService unifiedCache,
            IPauseManagerService pauseManagerService,
            string? chartId = null)
        {
            // Title and ChartType are set first so logging and later lazy members see them. When
            // no chartId is passed a new GUID string is used, and the chart registers with the
            // pause manager under that id.
            Title = title;
            ChartType = chartType;
            _dialogService = dialogService!;

            // ✅ INJECTION ProjectManagerService
            _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _pauseManagerService = pauseManagerService ?? throw new ArgumentNullException(nameof(pauseManagerService));

            // ✅ Générer ID unique si non fourni
            ChartId = chartId ?? Guid.NewGuid().ToString();

            // ✅ ENREGISTREMENT (une seule fois depuis BaseChartViewModel)
            _pauseManagerService.RegisterChart(this);

            // Toolbar roles start from the chart type's defaults and change afterwards only
            // through EnableRole, DisableRole and ToggleRole.
            _roleConfig = ChartRoleConfig.CreateForChartType(chartType);
            _acquisitionService = acquisitionService ?? throw new ArgumentNullException(nameof(acquisitionService));
            
            WorkspaceViewModel = workspaceViewModel ?? throw new ArgumentNullException(nameof(workspaceViewModel));
            // One source per chart instance; its token is checked in the subscription loop and
            // cancelled in CleanupAsync.
            _cleanupCancellation = new CancellationTokenSource();

            // Commands are built here, before any derived constructor body runs; they bind the
            // virtual Execute and CanExecute methods, which are only invoked later when WPF
            // queries or executes them.
            InitializeCommands();

            // ✅ S'ABONNER : ProjectManagerService → PersistChartSettingsAsync
            _projectManager.ChartSettingsPersistanceRequested += OnPersistChartSettingsAsync;

            // ✅ S'ABONNER : UnifiedCacheService → FullSettingsLoaded
            if (_unifiedCache != null)
            {
                // These handlers are removed only in Dispose, not in CleanupAsync.
                _unifiedCache.FullSettingsLoaded += OnFullSettingsLoaded;
                _unifiedCache.TaskChannelsChanged += OnTaskChannelsChanged;

                DebugHelper.Log(DebugLevel.Info, GetType().Name,
                    $"✅ Abonné à FullSettingsLoaded pour chart {ChartId}");

                // ✅ Si les settings sont déjà chargés
                if (_unifiedCache.IsFullyLoaded && !_hasReceivedFullSettings)
                {
                    DebugHelper.Log(DebugLevel.Info, GetType().Name,
                        $"📢 Settings déjà chargés - Rechargement immédiat pour {ChartId}");

                    // BeginInvoke returns at once, so the reload runs after this constructor and
                    // any derived constructor have finished and the UI queue is idle; without a
                    // current application dispatcher no reload is scheduled.
                    Application.Current?.Dispatcher?.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                        new Action(() =>
                        {
                            ReloadChannelsAfterFullSettingsLoaded();
                        }));
                }
            }

            DebugHelper.Log(DebugLevel.Info, GetType().Name,
                $"✅ BaseChartViewModel créé: {Title} (ID: {ChartId}) - Type: {chartType}");
        }

        /// <summary>
        /// ✅ NOUVEAU : Invalide tous les commands pour forcer la mise à jour de CanExecute
        /// </summary>
        public void InvalidateAcquisitionCommands()
        {
            // The commands gated by IsRunning or IsPaused are re-raised on the dispatcher at
            // Background priority; export to image and zoom to selection are not included.
            Application.Current?.Dispatcher?.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    // Invalider tous les commands de zoom
                    (ResetZoomCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (ZoomInCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (ZoomOutCommand as RelayCommand)?.RaiseCanExecuteChanged();


                    (PauseCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (ResumeCommand as RelayCommand)?.RaiseCanExecuteChanged();


                    (ExportToExcelCommand as AsyncRelayCommand)?.RaiseCanExecuteChanged();
                }));
        }

        /// <summary>
        /// Appelé quand FullSettingsLoadedEvent est déclenché
        /// </summary>
        private void OnFullSettingsLoaded(object? sender, FullSettingsLoadedEventArgs e)
        {
            // Events arriving after disposal are ignored so a closed chart does not resubscribe to
            // acquisition.
            if (IsDisposed) return;

            DebugHelper.Log(DebugLevel.Info, GetType().Name,
                $"📢 FullSettingsLoaded reçu - Task: '{e.TaskName}', Channels: {e.Channels?.Count ?? 0}");

            // Set before the reload is queued so the flag reflects receipt of the event, not
            // completion of the reload.
            _hasReceivedFullSettings = true;

            Application.Current?.Dispatcher?.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() =>
                {
                    // Checked again inside the queued action because the chart may be disposed
                    // between the event and the dispatcher running it.
                    if (!IsDisposed)
                    {
                        ReloadChannelsAfterFullSettingsLoaded();
                    }
                }));
        }

        /// <summary>
        /// Appelé quand la tâche change et que les channels sont invalides
        /// </summary>
        private void OnTaskChannelsChanged(object? sender, TaskChannelsChangedEventArgs e)
        {
            // Dispatcher.Invoke runs the clearing synchronously on the UI thread; errors are
            // logged inside the action and do not reach the cache service.
            if (IsDisposed) return;

            DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                $"🔄 Tâche changée: '{e.OldTaskName}' → '{e.NewTaskName}' pour chart '{Title}'"
            );

            // Vider la légende et les curseurs
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                try
                {
                    // ✅ VIDER LA LÉGENDE SI ELLE EXISTE
                    LegendItems?.Clear();

                    // ✅ VIDER CUSTOM INFO AUSSI
                    CustomInfoItems?.Clear();

                    // ✅ EFFACER LES CURSEURS
                    ClearCursorValues();

                    // The derived hook runs after the legend, custom info and cursor values are
                    // already empty.
                    OnTaskChanged(e.OldTaskName, e.NewTaskName);

                    DebugHelper.Log(DebugLevel.Info, GetType().Name,
                        $"✅ Légende vidée pour '{Title}' après changement de tâche");
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException(GetType().Name, ex,
                        $"Erreur OnTaskChannelsChanged");
                }
            });
        }

        /// <summary>
        /// Hook pour les classes dérivées quand la tâche change
        /// </summary>
        protected virtual void OnTaskChanged(string oldTaskName, string newTaskName) { }

        protected virtual void OnFullSettingsLoadedReload() { }

        /// <summary>
        /// Recharge les channels après que FullSettingsLoaded soit complété
        /// </summary>
        protected virtual void ReloadChannelsAfterFullSettingsLoaded()
        {
            // All exceptions, including the OperationCanceledException thrown once cleanup has
            // cancelled the token, are logged here rather than rethrown to the dispatcher.
            try
            {
                DebugHelper.Log(DebugLevel.Info, GetType().Name,
                    $"🔄 ReloadChannelsAfterFullSettingsLoaded pour {ChartId}");

                // ✅ Appeler la méthode existante qui charge depuis SettingsViewModel
                ApplySettingsAndSubscriptions();

                // ✅ Mettre à jour le chart
                UpdateChart();

                DebugHelper.Log(DebugLevel.Info, GetType().Name,
                    $"✅ Channels rechargés pour {ChartId}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(GetType().Name, ex,
                    $"Erreur ReloadChannelsAfterFullSettingsLoaded pour {ChartId}");
            }
        }

        /// <summary>
        /// Appelé quand ProjectManagerService demande la persistance des settings
        /// </summary>
        private async Task OnPersistChartSettingsAsync()
        {
            // An empty ChartId or a missing SettingsViewModel makes the request a logged no-op;
            // any exception during extraction, merging or caching is logged and not passed back to
            // the project manager.
            try
            {
                if (string.IsNullOrEmpty(ChartId))
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"⚠️ Impossible de persister: ChartId vide");
                    return;
                }

                if (SettingsViewModel == null)
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"⚠️ Impossible de persister {ChartId}: SettingsViewModel null");
                    return;
                }

                // Builds a fresh ChartSettings from the settings view model and the chart's
                // position, size and filter fields.
                var chartSettings = ExtractChartSettingsFromViewModel();

                if (chartSettings != null)
                {
                    // The current task's channels are the settings view model's own, since an
                    // Orbit keeps its axes outside the grid.
                    var local = SettingsViewModel.CreateLocalSettings();
                    (chartSettings.LastUsedTask, chartSettings.ChannelsByTask) = (local.LastUsedTask, local.ChannelsByTask);
                    // The merged result is the stored entry with the current task, layout, filter
                    // and type-specific keys replaced, so data this extraction does not produce
                    // survives the save.
                    chartSettings = MergeIntoStoredSettings(chartSettings);

                    // The cache receives the merged entry under this chart's id.
                    _unifiedCache.UpdateChartSettings(ChartId, chartSettings);

                    DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                        $"✅ Settings persistés pour '{Title}' (ID: {ChartId})");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(GetType().Name, ex,
                    $"Erreur persistance settings pour {ChartId}");
            }
        }

        #region Méthodes d'Extraction des Settings

        /// <summary>
        /// Merges settings made from the settings view model into the chart's stored entry: the
        /// current task's channels, the place, the filter and the type-specific keys they hold
        /// replace theirs, while the other tasks' channels, the other keys and the axes stay.
        /// </summary>
        public Services.Configuration.AppSettings.ChartSettings MergeIntoStoredSettings(Services.Configuration.AppSettings.ChartSettings settings)
        {
            // With no stored entry for this chart the new settings are returned unchanged and
            // become the entry.
            var stored = _unifiedCache.GetChartSettings(ChartId);
            if (stored == null) return settings;
            string task = settings.LastUsedTask;
            stored.ChannelsByTask ??= new Dictionary<string, List<Services.Configuration.AppSettings.ChannelConfig>>();
            // settings.ChannelsByTask must contain an entry for LastUsedTask, otherwise the
            // indexer throws KeyNotFoundException; the lists of all other tasks in the stored
            // entry are kept.
            stored.ChannelsByTask[task] = settings.ChannelsByTask[task];
            (stored.ChartId, stored.ChartType, stored.Title, stored.LastUsedTask) = (settings.ChartId, settings.ChartType, settings.Title, task);
            (stored.X, stored.Y, stored.Width, stored.Height, stored.ZIndex) = (settings.X, settings.Y, settings.Width, settings.Height, settings.ZIndex);
            (stored.Filter, stored.FilterAllChannels, stored.AllChannelsFilterColor) = (settings.Filter, settings.FilterAllChannels, settings.AllChannelsFilterColor);
            // A null or empty list leaves the stored channel configurations in place rather than
            // erasing them.
            if (settings.ChannelConfigurations?.Count > 0)
                stored.ChannelConfigurations = settings.ChannelConfigurations;
            stored.TypeSpecificSettings ??= new Dictionary<string, object>();
            // Keys are copied one by one, so stored keys that settings does not carry are kept and
            // matching keys take the new value.
            foreach (var (key, value) in settings.TypeSpecificSettings ?? new Dictionary<string, object>())
                stored.TypeSpecificSettings[key] = value;
            // Returns the stored entry object with the changes applied, not the argument.
            return stored;
        }

        /// <summary>
        /// Extrait les ChartSettings depuis le ViewModel actuel (SettingsViewModel)
        /// Utilisé pour persister les settings dans ProjectManagerService
        /// </summary>
        private Services.Configuration.AppSettings.ChartSettings? ExtractChartSettingsFromViewModel()
        {
            // Without a settings view model there is nothing to extract.
            if (SettingsViewModel == null)
                return null;

            // Extraire les informations de filtre depuis SettingsViewModel
            var filterSettings = new Services.Configuration.AppSettings.FilterSettings
            {
                IsActive = SettingsViewModel.IsFilterActive,
                FilterName = SettingsViewModel.SelectedFilterName ?? string.Empty,
                FilterType = SettingsViewModel.SelectedFilterType ?? string.Empty,
                Frequency = ParseFrequencyToDouble(SettingsViewModel.Frequency, 1000),
                LowerFrequency = ParseFrequencyToDouble(SettingsViewModel.LowerFrequency, 100),
                UpperFrequency = ParseFrequencyToDouble(SettingsViewModel.UpperFrequency, 1000),
                Order = SettingsViewModel.FilterOrder
            };

            // Without a cache or a current task name, channels are filed under "Default".
            var currentTask = _unifiedCache?.GetCurrentTaskName() ?? "Default";

            // Rows with a blank name or "None" are skipped. Colours become "#AARRGGBB" from the
            // four channel bytes, so A=255, R=0, G=128, B=255 gives "#FF0080FF"; a missing Y axis
            // becomes "Y1" and a missing function "None".
            var channelConfigs = SettingsViewModel.DataGridItems
                ?.Where(item => !string.IsNullOrWhiteSpace(item.ChannelName) && item.ChannelName != "None")
                .Select(item => new Services.Configuration.AppSettings.ChannelConfig
                {
                    ChannelName = item.ChannelName,
                    YAxis = item.YAxis ?? "Y1",
                    FunctionType = item.FunctionType ?? "None",
                    Color = $"#{item.Color.A:X2}{item.Color.R:X2}{item.Color.G:X2}{item.Color.B:X2}",
                    IsFilterSelected = item.IsFilterSelected,
                    IsEnabled = true,
                    ChannelId = item.ItemId
                })
                .ToList() ?? new List<Services.Configuration.AppSettings.ChannelConfig>();

            // Frequencies that fail to parse fall back to 1000, 100 and 1000 through
            // ParseFrequencyToDouble, and a missing all-channels brush falls back to a fixed
            // colour string.
            var chartSettings = new Services.Configuration.AppSettings.ChartSettings
            {
                ChartId = this.ChartId,
                ChartType = this.ChartType,
                Title = this.Title,
                X = this.XPosition,
                Y = this.YPosition,
                Width = this.Width,
                Height = this.Height,
                ZIndex = this.ZIndex,
                Filter = filterSettings,
                FilterAllChannels = SettingsViewModel.FilterAllChannels,
                // ✅ AJOUTER la couleur All Channels
                AllChannelsFilterColor = SettingsViewModel.AllChannelsFilterColorBrush?.ToString() ?? "#FF0000FF",

                ChannelsByTask = new Dictionary<string, List<Services.Configuration.AppSettings.ChannelConfig>>
                {
                    { currentTask, channelConfigs }
                },
                LastUsedTask = currentTask
            };

            // Unlike the per-task list above, this list includes every grid row, even rows with a
            // blank name or "None".
            chartSettings.ChannelConfigurations = SettingsViewModel.DataGridItems
                ?.Select(item => new Services.Configuration.AppSettings.ChannelConfiguration
                {
                    ItemId = item.ItemId,
                    ChannelName = item.ChannelName,
                    DisplayName = item.ChannelName,
                    Color = $"#{item.Color.A:X2}{item.Color.R:X2}{item.Color.G:X2}{item.Color.B:X2}",
                    IsVisible = true,
                    LineThickness = 1.0,
                    FunctionType = item.FunctionType,
                    IsFilterSelected = item.IsFilterSelected,
                    YAxis = item.YAxis                 
                })
                .ToList() ?? new List<Services.Configuration.AppSettings.ChannelConfiguration>();

            DebugHelper.Log(DebugLevel.Info, "BaseChartViewModel",
                $"✅ ExtractChartSettingsFromViewModel: Frequency={filterSettings.Frequency}, Order={filterSettings.Order}");

            return chartSettings;
        }

        /// <summary>
        /// Convertit une chaîne de fréquence en double, avec fallback sur la valeur par défaut
        /// </summary>
        private double ParseFrequencyToDouble(string? frequencyString, double defaultValue)
        {
            // Empty or unparsable text returns the default: "250" gives 250, while "" or "abc"
            // gives defaultValue. TryParse uses the current culture's number format.
            if (string.IsNullOrWhiteSpace(frequencyString))
                return defaultValue;

            if (double.TryParse(frequencyString, out var result))
                return result;

            return defaultValue;
        }

        #endregion

        #region Méthodes

        protected void InitializeCommands()
        {
        // Execute and CanExecute are bound to the virtual methods, so derived overrides take
        // effect without reassigning the commands.
        ExportToExcelCommand = new AsyncRelayCommand(
                ExecuteExportToExcelAsync,
                CanExportToExcel);

            ExportToImageCommand = new RelayCommand(
                ExecuteExportToImage,
                CanExecuteExportToImage);

            ZoomToSelectionCommand = new RelayCommand(
                ExecuteZoomToSelection,
                CanExecuteZoomToSelection);

            ResetZoomCommand = new RelayCommand(
                ExecuteResetZoom,
                CanExecuteResetZoom);

            // These commands take no CanExecute and are therefore always enabled.
            TogglePlayCommand = new RelayCommand(_ => TogglePlay());
            StopCommand = new RelayCommand(_ => Stop());
            ToggleMaximizeCommand = new RelayCommand(_ => ToggleMaximize());
            CloseCommand = new RelayCommand(_ => Close());
            SettingsCommand = new RelayCommand(_ => OpenSettings());

            ResetZoomCommand = new RelayCommand(
                ExecuteResetZoom,
                CanExecuteResetZoom);

            ZoomInCommand = new RelayCommand(
                ExecuteZoomIn,
                CanExecuteZoom);

            ZoomOutCommand = new RelayCommand(
                ExecuteZoomOut,
                CanExecuteZoom);

            // Pause and resume are mutually exclusive through IsPaused and both need running
            // acquisition; setting IsPaused runs the OnPaused or OnBeforeResume and OnResumed
            // hooks.
            PauseCommand = new RelayCommand(() => IsPaused = true,
                () => !IsPaused && (_acquisitionService?.IsRunning ?? false));

            ResumeCommand = new RelayCommand(() => IsPaused = false,
                () => IsPaused && (_acquisitionService?.IsRunning ?? false));

            ToggleInfoPanelCommand = new RelayCommand(_ => ToggleInfoPanel());
        }

        public override void Initialize()
        {
            // Base initialisation runs first, then the chart type is logged.
            base.Initialize();

            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"{GetType().Name} initialisé avec ChartType: {ChartType}");
        }

        #region Gestion du Timer

        protected void InitializeUpdateTimer(int intervalMs)
        {
            // After disposal no timer is created, so a derived chart that initialises late never
            // starts ticking.
            if (_isDisposed) 
            {
                DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"Tentative d'initialisation timer après disposal: {Title}");
                return;
            } 

            // DispatcherTimer ticks on the UI thread, so UpdateChart can touch bindings directly;
            // the timer starts immediately, independent of IsPlaying.
            _updateTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(intervalMs)
            };
            // This handler is removed again in CleanupAsync.
            _updateTimer.Tick += OnUpdateTimerTick;
            _updateTimer.Start();

            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"✅ Timer initialisé: {intervalMs}ms pour {Title}");
        }

        private void OnUpdateTimerTick(object? sender, EventArgs e)
        {
            // Ticks are skipped while the chart is inactive or disposed, even if the timer is
            // still running.
            if (IsActive && !IsDisposed)
            {
                UpdateChart();
            }
        }

        protected void StartUpdateTimer()
        {
            // Does nothing until InitializeUpdateTimer has created a timer, when it is already
            // running, or after disposal.
            if (_updateTimer != null && !_updateTimer.IsEnabled && !_isDisposed)
            {
                _updateTimer.Start();
                DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                    $"▶️ Timer démarré pour '{Title}'");
            }
        }

        protected void StopUpdateTimer()
        {
            // Safe to call repeatedly; a timer that is missing or already stopped is left alone.
            if (_updateTimer != null && _updateTimer.IsEnabled)
            {
                _updateTimer.Stop();
                DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                    $"⏹️ Timer arrêté pour '{Title}'");
            }
        }

        #endregion

        #region Commandes
        private void ToggleInfoPanel()
        {
            // Collapsing and expanding, with its width limits, are handled by InfoPanelState.
            InfoPanelState.Toggle();

            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                    $"Panneau info {(InfoPanelState.IsCollapsed ? "réduit" : "étendu")} pour '{Title}'");
        }
        private void TogglePlay()
        {
            // IsPlaying flips first so the icon, tooltip and colour update before the timer
            // changes state.
            IsPlaying = !IsPlaying;
            if (IsPlaying)
            {
                StartTimer();
            }
            else
            {
                StopTimer();
            }
        }

        private void StartTimer()
        {
            StartUpdateTimer();
        }

        private void StopTimer()
        {
            StopUpdateTimer();
        }

        private void Stop()
        {
            // Unlike TogglePlay, always ends in the stopped state.
            IsPlaying = false;
            StopUpdateTimer();
        }

        private void ToggleMaximize()
        {
            IsMaximized = !IsMaximized;
        }

        /// <summary>
        /// Commande Close avec nettoyage complet
        /// </summary>
        private void Close()
        {
            // Only raises CloseRequested; nothing is disposed here, so a closed chart keeps its
            // subscriptions until the subscriber disposes it.
            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"🗑️ Close demandé pour chart '{Title}'");

            // Déclencher l'événement pour que WorkspaceViewModel fasse le cleanup
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
        private void ZoomIn()
        {
            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"🔍 Zoom In pour {Title}");
        }

        private void ZoomOut()
        {
            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"🔍 Zoom Out pour {Title}");
        }

        private void RotateView()
        {
            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"🔄 Rotation view pour {Title}");
        }

        protected virtual void UpdateLegendFromSettings()
        {
            // Rebuilds the legend from scratch from the grid rows, skipping rows with a blank name
            // or "None". When called off the UI thread the rebuild is queued, and the try below
            // only covers the scheduling.
            if (SettingsViewModel?.DataGridItems == null) return;

            try
            {
                InvokeOnUIThread(() =>
                {
                    LegendItems.Clear();

                    foreach (var channelConfig in SettingsViewModel.DataGridItems)
                    {
                        if (!string.IsNullOrEmpty(channelConfig.ChannelName) &&
                            channelConfig.ChannelName != "None")
                        {
                            // Every legend item starts visible with the row's colour copied
                            // channel by channel.
                            LegendItems.Add(new LegendItemViewModel
                            {
                                ChannelName = channelConfig.ChannelName,
                                Color = System.Windows.Media.Color.FromArgb(
                                    channelConfig.Color.A,
                                    channelConfig.Color.R,
                                    channelConfig.Color.G,
                                    channelConfig.Color.B),
                                IsVisible = true
                            });
                        }
                    }

                    DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                        $"✅ Légende mise à jour: {LegendItems.Count} éléments pour '{Title}'");
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(GetType().Name, ex, "Erreur mise à jour légende");
            }
        }

        protected virtual string GetProcessingTypeForChannel(BaseChartSettingsViewModel.ChannelConfigItem channelConfig)
        {
            // Time and TimeHistory charts get no processing type; Trend and TrendTable use the
            // row's function type, or empty when it is null.
            switch (this.ChartType)
            {
                case ChartType.Time:     // ProcessControlChart
                case ChartType.TimeHistory:
                    return ""; // Pas de processing pour les graphiques de contrôle

                case ChartType.Trend:
                case ChartType.TrendTable:
                    // FunctionType vient de SettingsViewModel
                    return channelConfig.FunctionType ?? "";

                default:
                    return "";
            }
        }

        protected void UpdateCustomInfo(string label, double value)
        {
            // Updates the first item with a matching label; an unknown label is silently ignored.
            var item = CustomInfoItems.FirstOrDefault(i => i.Label == label);
            if (item != null)
            {
                item.Value = value;
            }
        }

        #endregion

        private async void OpenSettings()
        {
            // The stopwatch only feeds the final log line.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // ✅ PAUSER ET FIGER L'ACQUISITION ET LE TEMPS
            var settingsPauseToken = $"Settings_{this.ChartId}_{DateTime.Now.Ticks}";

            try
            {
                // The pause token combines the chart id with the current tick count, so each
                // opening pauses and later resumes under its own token. A failure to pause is
                // logged and the dialog still opens.
                _pauseManagerService?.PauseAll(settingsPauseToken, $"Ouverture paramètres {Title}");
                // Yields for 50 ms after pausing before any window is looked up.
                await Task.Delay(50);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("BaseChartViewModel", ex, "Erreur PauseAll");
            }

            try
            {
                // ✅ SOLUTION : S'assurer que le Dispatcher peut traiter les événements UI
                // On attend que toutes les opérations UI en cours soient terminées
                var mainWindow = Application.Current?.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive);

                // Without an active window the method returns here; the finally still resumes
                // acquisition, but OnSettingsOpened and OnSettingsClosed are not called. An empty
                // Dispatcher.Invoke at Render priority follows, so queued work at that priority or
                // higher runs before the dialog is built.
                if (mainWindow == null)
                {
                    DebugHelper.Log(DebugLevel.Error, "BaseChartViewModel",
                        "❌ Impossible de trouver la fenêtre principale");
                    return;
                }

                // ✅ FORCER le Dispatcher à traiter ses file d'attente
                // Cela permet de s'assurer que tous les événements de fenêtre sont traités
                Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);

                // ✅ CRUCIAL : Créer le dialog SYNCHRONEMENT
                // Le constructeur peut contenir des opérations bloquantes (DataContext bindings, etc.)
                // Nous devons nous assurer que le Dispatcher peut gérer ces événements
                ChartSettingsDialog dialog;

                try
                {
                    // A failure while constructing the dialog is logged and ends the method, again
                    // leaving only the resume in finally.
                    dialog = new ChartSettingsDialog(this, _dialogService)
                    {
                        Owner = mainWindow
                    };
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("BaseChartViewModel", ex,
                        $"Erreur construction ChartSettingsDialog");
                    return;
                }

                // Notifie que le dialog est ouvert / va s'ouvrir
                SettingsViewModel?.OnSettingsOpened();

                // ✅ Afficher le dialog MODAL (bloque jusqu'à fermeture)
                // ShowDialog() doit être appelé au bon moment après la construction
                bool? result = null;
                try
                {
                    // ShowDialog blocks this method while running a nested message loop, so other
                    // UI events, including another OpenSettings, can run meanwhile.
                    result = dialog.ShowDialog();
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("BaseChartViewModel", ex,
                        $"Erreur ShowDialog");
                    return;
                }

                // Only an accepted dialog applies anything; a cancelled one goes straight to
                // OnSettingsClosed(false).
                if (result == true)
                {
                    // Guards against an accepted dialog arriving while another apply is in
                    // progress; this return also skips OnSettingsClosed.
                    if (_isApplyingSettings)
                    {
                        DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                            $"⚠️ Settings déjà en cours d'application pour '{Title}' - Skip");
                        return;
                    }

                    // The flag is always reset in the finally below, even when applying throws.
                    _isApplyingSettings = true;

                    try
                    {
                        // Rebuilds every acquisition subscription from the edited grid rows, then
                        // SettingsApplied is raised and the workspace is told to persist.
                        ApplySettingsAndSubscriptions();

                        // Déclencher l'événement SettingsApplied
                        SettingsApplied?.Invoke(this, ChartId);

                        // ✅ IMPORTANT: Déclencher la notification au workspace
                        SafeNotifySettingsChanged();
                    }
                    finally
                    {
                        _isApplyingSettings = false;
                    }
                }

                // Notifier dialog fermé
                SettingsViewModel?.OnSettingsClosed(result == true);

                DebugHelper.Log(DebugLevel.Info, "BaseChartViewModel",
                    $"OpenSettings terminé en {stopwatch.ElapsedMilliseconds}ms pour '{Title}'");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("BaseChartViewModel", ex,
                    $"Erreur OpenSettings");
            }
            finally
            {
                try
                {
                    // Resumes under the same token on every path, including early returns and
                    // failures, so opening settings never leaves acquisition paused.
                    _pauseManagerService?.ResumeAll(settingsPauseToken);
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("BaseChartViewModel", ex, "Erreur ResumeAll");
                }

                stopwatch.Stop();
            }
        }

        /// <summary>
        /// Notifie avec protection contre les appels réentrants
        /// </summary>
        public void SafeNotifySettingsChanged()
        {
            // A nested call made while a notification is in progress is logged and dropped; the
            // flag is cleared in finally, so an exception does not leave notifications blocked.
            if (_isNotifyingSettings)
            {
                DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                    $"⚠️ Notification déjà en cours pour {Title}");
                return;
            }

            _isNotifyingSettings = true;
            try
            {
                DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                    $"🔔 SafeNotifySettingsChanged pour {Title}");

                NotifySettingsChanged();
            }
            finally
            {
                _isNotifyingSettings = false;
            }
        }

        /// <summary>
        /// Notifie le workspace que les settings ont changé et doivent être persistés
        /// MÉTHODE VIRTUAL pour permettre l'override dans les classes dérivées
        /// </summary>
        public virtual void NotifySettingsChanged()
        {
            try
            {
                // Forwards this chart's id to the workspace; exceptions are logged so a failing
                // workspace handler does not break applying settings.
                DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                    $"📢 NotifySettingsChanged pour {Title}");

                // ✅ CRITIQUE : Appeler OnChartSettingsChanged du workspace
                // Cela va déclencher PersistChartSettingsAsync → ProjectManagerService
                WorkspaceViewModel?.OnChartSettingsChanged(ChartId);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(GetType().Name, ex, "Erreur notification settings");
            }
        }

        protected FilterDetails? GetFilterDetails()
        {
            // Always returns an object, never null; with no cached entry, an inactive filter or an
            // exception, TypeName stays null and the details report IsActive false.
            var details = new FilterDetails();

            try
            {
                // Récupérer directement depuis UnifiedCacheService (source unique de vérité)
                var chartSettings = _unifiedCache?.GetChartSettings(ChartId);

                // Values come from the cached settings, not from the settings view model, so they
                // reflect the last persisted state.
                if (chartSettings?.Filter is { IsActive: true } filterSettings)
                {
                    // Filtre actif - remplir les détails
                    details.TypeName = filterSettings.FilterType;                    
                    details.AlgorithmName = filterSettings.FilterName ?? "Filter";

                    // Détails selon le type de filtre
                    if (details.TypeName == "Highpass" || details.TypeName == "Lowpass")
                    {
                        // Single-cutoff filters fill only Cutoff. A Bandpass with lower 100 and
                        // upper 1000 instead fills Low=100 and High=1000 and leaves Cutoff null.
                        details.Cutoff = filterSettings.Frequency;
                    }
                    else if (details.TypeName == "Bandpass" || details.TypeName == "Bandstop")
                    {
                        details.Low = filterSettings.LowerFrequency;
                        details.High = filterSettings.UpperFrequency;
                    }                    
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "BaseChartViewModel",
                    $"Erreur GetFilterDetails: {ex.Message}");
            }

            return details;
        }

        /// <summary>
        /// ✅ OBLIGATOIRE: Applique les settings et gère les abonnements à l'acquisition
        /// </summary>
        public virtual void ApplySettingsAndSubscriptions()
        {
            // Without a settings view model the existing subscriptions are kept; once past this
            // check they are always dropped first by UnsubscribeAll.
            if (SettingsViewModel == null)
            {
                DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                    $"⚠️ SettingsViewModel null pour {Title}");
                return;
            }

            DebugHelper.Log(DebugLevel.Info, GetType().Name,
                $"🔄 ApplySettingsAndSubscriptions pour {Title}");

            // Désabonner l'ancien
            UnsubscribeAll();

            // A null grid leaves the chart with no subscriptions at all, since UnsubscribeAll has
            // already run.
            if (SettingsViewModel.DataGridItems == null)
            {
                DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                    $"⚠️ DataGridItems null pour {Title}");
                return;
            }

            // Counts only subscriptions created in this call, for the log line.
            int subscriptionCount = 0;
            var token = _cleanupCancellation.Token;

            foreach (var channelConfig in SettingsViewModel.DataGridItems)
            {
                // Checked once per row outside the try, so after CleanupAsync cancels the token
                // this throws OperationCanceledException to the caller; rows already subscribed in
                // this call stay recorded in _activeSubscriptions.
                token.ThrowIfCancellationRequested();

                // Rows with no channel or the "None" entry get no subscription.
                if (string.IsNullOrEmpty(channelConfig.ChannelName) ||
                    channelConfig.ChannelName == "None")
                    continue;

                try
                {
                    // The key combines chart id and row id, for example chart "abc" and item "3"
                    // give "abc-3"; UnsubscribeAll passes these same keys to the acquisition
                    // service.
                    var subscriptionKey = $"{ChartId}-{channelConfig.ItemId}";

                    // The dictionary was emptied above, so a hit here only happens when two rows
                    // share an ItemId, and the later row is skipped.
                    if (!_activeSubscriptions.TryGetValue(subscriptionKey, out var subscription))
                    {
                        var processingConfig = CreateProcessingConfig(channelConfig);

                        if (_acquisitionService != null)
                        {
                            // The callback closes over this iteration's row object, so incoming
                            // data is processed with the same row instance the subscription was
                            // made for.
                            _acquisitionService.Subscribe(
                                subscriptionKey,
                                processingConfig,
                                signalData => OnSignalDataReceived(signalData, channelConfig));

                            // Recorded only after Subscribe returns, so a row whose subscription
                            // throws is not tracked and is not unsubscribed later.
                            _activeSubscriptions[subscriptionKey] = new SubscriptionInfo
                            {
                                ItemId = channelConfig.ItemId,
                                ChannelName = channelConfig.ChannelName,
                                Config = processingConfig,
                                ChannelConfig = channelConfig
                            };

                            subscriptionCount++;
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"ApplySettingsAndSubscriptions annulé pour {Title}");
                    // Cancellation raised inside Subscribe is rethrown instead of being logged
                    // like other per-channel errors, stopping the whole loop.
                    throw;
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException(GetType().Name, ex,
                        $"Erreur abonnement pour {channelConfig.ChannelName}");
                }
            }

            DebugHelper.Log(DebugLevel.Info, GetType().Name,
                $"✅ {subscriptionCount} abonnements créés pour {Title}");
        }

        /// <summary>
        /// Crée la configuration de traitement basée sur les settings
        /// </summary>
        private SignalProcessingConfig CreateProcessingConfig(BaseChartSettingsViewModel.ChannelConfigItem channelConfig)
        {
            // Filtering applies only when the row is selected for filtering and the settings
            // filter is active; unparsable band limits become 0 here, and a missing function
            // becomes "Raw".
            return new SignalProcessingConfig
            {
                ChartId = this.ChartId,
                ChannelName = channelConfig.ChannelName,
                ApplyFilter = channelConfig.IsFilterSelected && SettingsViewModel!.IsFilterActive,
                FilterType = SettingsViewModel!.SelectedFilterType,
                FilterName = SettingsViewModel.SelectedFilterName,
                LowerFrequency = double.TryParse(SettingsViewModel.LowerFrequency, out double lf) ? lf : 0,
                UpperFrequency = double.TryParse(SettingsViewModel.UpperFrequency, out double uf) ? uf : 0,
                Function = channelConfig.FunctionType ?? "Raw"
            };
        }

        /// <summary>
        /// Callback quand SignalData arrive du service
        /// </summary>
        private void OnSignalDataReceived(SignalData signalData, BaseChartSettingsViewModel.ChannelConfigItem channelConfig)
        {
            // Data arriving after disposal or while inactive is dropped; processing exceptions are
            // logged so they never propagate back into the acquisition service.
            if (IsDisposed || !IsActive) return;

            try
            {
                ProcessSignalData(signalData, channelConfig);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(GetType().Name, ex, "Erreur ProcessSignalData");
            }
        }

        /// <summary>
        /// Traitement des données reçues selon le type de chart
        /// </summary>
        protected virtual void ProcessSignalData(SignalData signalData, BaseChartSettingsViewModel.ChannelConfigItem channelConfig)
        {
            // Implémentation spécifique dans chaque type de chart
            DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                $"⚠️ ProcessSignalData non implémenté pour {Title}");
        }

        /// <summary>
        /// Désabonnement de tous les signaux
        /// </summary>
        protected void UnsubscribeAll()
        {
            // Nothing to do when no subscriptions are recorded.
            if (_acquisitionService == null || _activeSubscriptions.Count == 0)
                return;

            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"🧹 Désabonnement de {_activeSubscriptions.Count} abonnements pour {Title}");


            // Keys are copied first so the dictionary is not enumerated while unsubscribing.
            var subscriptionKeys = _activeSubscriptions.Keys.ToArray();

            foreach (var subscriptionKey in subscriptionKeys)
            {
                try
                {
                    _acquisitionService.Unsubscribe(subscriptionKey);
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"⚠️ Erreur désabonnement {subscriptionKey} {ex.Message}");
                }
            }

            // Cleared even if some individual unsubscribes failed; those failures were only
            // logged.
            _activeSubscriptions.Clear();
        }
        /// <summary>
        /// Gestion des changements d'état d'activité
        /// </summary>
        protected virtual void OnActivityChanged()
        {
            // Starts or stops the timer directly on every activity change, regardless of
            // IsPlaying; while the timer is null nothing happens.
            if (IsActive)
            {
                _updateTimer?.Start();
                DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                    $"▶️ Chart '{Title}' activé");
            }
            else
            {
                _updateTimer?.Stop();
                DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                    $"⏸️ Chart '{Title}' mis en pause");
            }
        }

        /// <summary>
        /// Utilitaire pour invoquer sur le thread UI
        /// </summary>
        protected void InvokeOnUIThread(Action action)
        {
            // With a null action or no application dispatcher the action is silently dropped. On
            // the UI thread it runs inline; otherwise it is queued and this method returns before
            // it runs.
            if (action == null) return;

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            if (dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.InvokeAsync(action, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }


        /// <summary>
        /// Base pause and resume hooks only log; derived charts override them to freeze or restart
        /// their displays.
        /// </summary>
        protected virtual void OnPaused()
        {
            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"⏸️ Chart '{Title}' en pause");
        }

        protected virtual void OnResumed()
        {
            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"▶️ Chart '{Title}' repris");
        }
        #endregion

        #region ===== GESTION DES RÔLES =====


        /// <summary>
        /// Holds which toolbar roles are enabled, seeded from the chart type in the constructor.
        /// </summary>
        private readonly ChartRoleConfig _roleConfig;

        /// <summary>
        /// Vérifie si un rôle est activé
        /// </summary>
        public bool IsRoleEnabled(ToolbarRole role)
        {
            // Read-only query delegated to the role config; nothing is raised.
            return _roleConfig.IsRoleEnabled(role);
        }

        /// <summary>
        /// Active un rôle
        /// </summary>
        public void EnableRole(ToolbarRole role)
        {
            // Each mutation is followed by a change notification and a log line through
            // OnRoleChanged.
            _roleConfig.EnableRole(role);
            OnRoleChanged(role);
        }

        /// <summary>
        /// Désactive un rôle et vide la sélection
        /// </summary>
        public void DisableRole(ToolbarRole role)
        {
            _roleConfig.DisableRole(role);
            OnRoleChanged(role);
        }

        /// <summary>
        /// Inverse l'état d'un rôle
        /// </summary>
        public void ToggleRole(ToolbarRole role)
        {
            _roleConfig.ToggleRole(role);
            OnRoleChanged(role);
        }

        /// <summary>
        /// Appelé après un changement de rôle
        /// </summary>
        private void OnRoleChanged(ToolbarRole role)
        {
            // The change is raised under the name IsRoleEnabled, the method's name.
            OnPropertyChanged(nameof(IsRoleEnabled));
            DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                $"🔄 Rôle {role} modifié pour '{Title}'");
        }


        #endregion
        #region ===== DISPOSAL & NETTOYAGE =====

        /// <summary>
        /// Méthode de nettoyage asynchrone
        /// </summary>
        public async Task CleanupAsync()
        {
            // Returns at once once disposed. Steps run in a fixed order, each guarded by its own
            // try so one failure does not stop the rest: detach persistence, cancel the token,
            // stop the timer, unsubscribe channels, dispose the settings view model.
            if (_isDisposed) return;

            DebugHelper.Log(DebugLevel.Info, GetType().Name,
                $"🧹 Nettoyage BaseChartViewModel: {Title}");

            try
            {
                // ✅ ÉTAPE 0: Désabonner de ProjectManagerService
                try
                {
                    if (_projectManager != null)
                    {
                        // Detached first so no persistence request can run against a chart that is
                        // being torn down.
                        _projectManager.ChartSettingsPersistanceRequested -= OnPersistChartSettingsAsync;

                        DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                            $"✅ Désabonné de ChartSettingsPersistanceRequested");
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"⚠️ Erreur désabonnement persistance: {ex.Message}");
                }

                // ✅ ÉTAPE 1: Cancellation immédiate (synchrone)
                try
                {
                    // Cancelling makes any ApplySettingsAndSubscriptions loop still running throw
                    // at its next row instead of adding subscriptions during cleanup.
                    _cleanupCancellation?.Cancel();
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"⚠️ Erreur cancellation {ex.Message}");
                }

                // ✅ ÉTAPE 2: Arrêter timer (synchrone - pas besoin de Task.Run)
                try
                {
                    // The Tick handler is removed as well as the timer stopped, so a later Start
                    // on this timer would not call UpdateChart.
                    _updateTimer?.Stop();
                    if (_updateTimer != null)
                    {
                        _updateTimer.Tick -= OnUpdateTimerTick;
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"⚠️ Erreur arrêt timer{ex.Message}");
                }

                // ✅ ÉTAPE 4: Désabonnements (direct, pas Task.Run)
                using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try
                {
                    // Drops every acquisition subscription this chart recorded.
                    UnsubscribeAll();
                }
                catch (OperationCanceledException)
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        "⚠️ Timeout désabonnements (2s)");
                }

                // ✅ ÉTAPE 5: Cleanup ViewModels (synchrone)
                try
                {
                    // Disposed only if the settings view model implements IDisposable.
                    if (SettingsViewModel is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, GetType().Name,
                        $"⚠️ Erreur disposal SettingsViewModel, {ex.Message}");
                }

                // ✅ ÉTAPE 7: Marquer comme disposed
                _isDisposed = true;

                // IsDisposed only becomes true at this point, so handlers that check it still see
                // false during the steps above.
                DebugHelper.Log(DebugLevel.Info, GetType().Name,
                    $"✅ BaseChartViewModel nettoyé: {Title}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(GetType().Name, ex, "Erreur critique cleanup");
                // Marked disposed even after an unexpected failure, so a second cleanup is never
                // attempted.
                _isDisposed = true;
            }
        }

        /// <summary>
        /// Dispose synchrone avec timeout plus long pour permettre cleanup complet
        /// </summary>
        public virtual void Dispose()
        {
            // Returns immediately once _isDisposed is set, so if CleanupAsync ran on its own
            // first, the pause-manager unregistration and cache unsubscriptions below are not
            // reached.
            if (_isDisposed) return;

            // 1️⃣ Désenregistrer du PauseManagerService
            if (_pauseManagerService != null)
            {
                // Unregistration happens before cleanup so the pause manager stops addressing this
                // chart.
                _pauseManagerService.UnregisterChart(this);
                DebugHelper.Log(DebugLevel.Debug, GetType().Name,
                    $"🗑️ Chart désenregistré: {Title}");

            }

            if (_unifiedCache != null)
            {
                // Removes the handlers added in the constructor, so cache events no longer reach
                // this instance.
                _unifiedCache.FullSettingsLoaded -= OnFullSettingsLoaded;
                _unifiedCache.TaskChannelsChanged -= OnTaskChannelsChanged;
            }

            try
            {
                // CleanupAsync itself returns early when the chart is already marked disposed.
                var cleanupTask = CleanupAsync();

                // ✅ TIMEOUT PLUS LONG : 3 secondes permet cleanup complet
                if (!cleanupTask.IsCompleted)
                {
                    try
                    {
                        // Waits at most three seconds; on timeout Wait returns false and Dispose
                        // returns while cleanup continues, and a faulted cleanup surfaces as an
                        // AggregateException that is ignored.
                        cleanupTask.Wait(TimeSpan.FromSeconds(3));
                    }
                    catch (AggregateException)
                    {
                        // Ignorer les exceptions de cleanup
                    }
                    catch (OperationCanceledException)
                    {
                        // Ignorer si timeout annulé
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(GetType().Name, ex, "Erreur disposal");
                _isDisposed = true; // Marquer comme disposed même en cas d'erreur
            }
        }

        #endregion

        /// <summary>
        /// Contract for list items that carry filter information for display.
        /// </summary>
        public interface IFilterableItem
        {
            public bool IsFiltered { get; set; }
            public FilterDetails? FilterDetails { get; set; }
            public string FilterTooltip { get; }
        }

        /// <summary>
        /// Base for items showing a filter badge; setting FilterDetails is what drives the tooltip
        /// and the filter-kind flags.
        /// </summary>
        public abstract class FilterableItemViewModel : BaseViewModel, IFilterableItem
        {
            private bool _isFiltered;
            private FilterDetails? _filterDetails;

            public bool IsFiltered
            {
                get => _isFiltered;
                set => SetProperty(ref _isFiltered, value);
            }

            public FilterDetails? FilterDetails
            {
                get => _filterDetails;
                set => SetProperty(ref _filterDetails, value);
            }

            /// <summary>
            /// Prefers the detailed tooltip; without details it shows "Filter active" only when
            /// IsFiltered is true, otherwise null.
            /// </summary>
            public string? FilterTooltip => FilterDetails?.TooltipText ?? (IsFiltered ? "Filter active" : null);

            /// <summary>
            /// Both flags are false when there are no details.
            /// </summary>
            public bool IsSingleCutoffFilter => FilterDetails?.IsSingleCutoffFilter ?? false;
            public bool IsBandFilter => FilterDetails?.IsBandFilter ?? false;
        }

        /// <summary>
        /// Filter description for tooltips; an empty or null TypeName means no active filter.
        /// </summary>
        public class FilterDetails
        {
            public string? TypeName { get; set; }
            public string? AlgorithmName { get; set; }
            public double? Cutoff { get; set; }
            public double? Low { get; set; }
            public double? High { get; set; }
            

            /// <summary>
            /// Activity depends only on TypeName; frequencies alone do not make a filter active.
            /// </summary>
            public bool IsActive => !string.IsNullOrEmpty(TypeName);
            public bool IsSingleCutoffFilter => TypeName == "Highpass" || TypeName == "Lowpass";
            public bool IsBandFilter => TypeName == "Bandpass" || TypeName == "Bandstop";

            public string? TooltipText
            {
                get
                {
                    // Inactive details give a null tooltip, so no tooltip is shown.
                    if (!IsActive) return null;

                    var sb = new StringBuilder();
                    // A missing algorithm name is shown as "Filter".
                    var algoName = !string.IsNullOrEmpty(AlgorithmName) ? AlgorithmName : "Filter";
                    sb.Append($"{algoName} ({TypeName})");

                    // Frequencies are rounded to whole hertz. With no algorithm name, TypeName
                    // "Lowpass" and Cutoff 249.6, the tooltip reads "Filter (Lowpass)" then
                    // "Cutoff: 250 Hz" on a second line; a band filter needs both Low and High or
                    // no frequency line is added.
                    if (IsSingleCutoffFilter && Cutoff.HasValue)
                    {
                        sb.Append($"\nCutoff: {Cutoff.Value:F0} Hz");
                    }
                    else if (IsBandFilter && Low.HasValue && High.HasValue)
                    {
                        sb.Append($"\nLow: {Low.Value:F0} Hz\nHigh: {High.Value:F0} Hz");
                    }                    

                    return sb.ToString();
                }
            }
        }
       
        #region Champs UI manquants

        /// <summary>
        /// One record per live acquisition subscription, keyed in _activeSubscriptions by the same
        /// "ChartId-ItemId" string given to the service.
        /// </summary>
        private class SubscriptionInfo
        {
            public string ItemId { get; set; } = string.Empty;
            public string ChannelName { get; set; } = string.Empty;
            public SignalProcessingConfig Config { get; set; } = null!;
            public BaseChartSettingsViewModel.ChannelConfigItem ChannelConfig { get; set; } = null!;
        }

        /// <summary>
        /// Backing field for LegendItems, created on first read.
        /// </summary>
        private ObservableCollection<LegendItemViewModel>? _legendItems;

        #endregion
    }
}
