/*
 * Hosts one chart view model in a panel placed on a Canvas and ties that panel to its view model
 * and to a window layout service. On load or DataContext change, it picks a content template by
 * chart type, registers with the layout service under the chart's ChartId, and restores saved
 * position, size, z-order and maximized state from the view model. When the chart viewer inside
 * the template loads, the viewer is handed to the view model and a type-specific renderer setup
 * runs, linking a horizontal scrollbar where one is found. Mouse handlers move, resize, maximize,
 * close and raise the panel and write geometry back to the view model, while toolbar toggles keep
 * the pointer and zoom modes mutually exclusive.
 */
using System;
using System.Collections.Generic;
using DataAcquisition.Constants;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.WindowManagement;
using DataAcquisition.ViewModels.Charts.Base;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FFTChartViewModel = DataAcquisition.ViewModels.Charts.FFTChartViewModel;
using OrbitChartViewModel = DataAcquisition.ViewModels.Charts.OrbitChartViewModel;
using TimeChartViewModel = DataAcquisition.ViewModels.Charts.TimeChartViewModel;
using TimeHistoryChartViewModel = DataAcquisition.ViewModels.Charts.TimeHistoryChartViewModel;
using TrendChartViewModel = DataAcquisition.ViewModels.Charts.TrendChartViewModel;
using TrendTableViewModel = DataAcquisition.ViewModels.Charts.TrendTableViewModel;

namespace DataAcquisition.Views.Charts
{
    public partial class ChartWindowView : System.Windows.Controls.UserControl
    {
        #region Champs pour Windows 7

        /// <summary>
        /// True between a left press on the header and the matching release; HeaderBorder_MouseMove
        /// ignores moves while it is false.
        /// </summary>
        private bool _isDragging = false;
        /// <summary>
        /// Pointer offset inside this control at the moment of the header press. Subtracting it
        /// from the pointer's canvas position keeps the grabbed point under the cursor while
        /// dragging.
        /// </summary>
        private System.Windows.Point _clickPosition;
        /// <summary>
        /// Tracks whether the panel currently covers the whole canvas. MaximizeButton_Click uses it
        /// to choose between maximizing and restoring, and MaximizeToCanvas returns early when it
        /// is already set.
        /// </summary>
        private bool _isMaximized = false;
        /// <summary>
        /// Grid cell index, starting at 1, that the panel occupied before maximizing; restoring
        /// asks MainWindow.CalculateChartLayout for that cell's origin and size.
        /// </summary>
        private int _originalQuadrant = 1;

        /// <summary>
        /// Set by a left press on the resize grip and cleared on its release; moves are only
        /// applied while it is set and the grip holds mouse capture.
        /// </summary>
        private bool _isResizing = false;
        /// <summary>
        /// Start point and size are fixed at the grip press, so each move computes the new size
        /// from the total pointer delta rather than adding small steps.
        /// </summary>
        private System.Windows.Point _resizeStartPoint;
        private Size _resizeStartSize;

        /// <summary>
        /// Size before maximizing. It stays 0 until the first maximize, and in that case restoring
        /// falls back to the quadrant size from CalculateChartLayout.
        /// </summary>
        private double _normalWidth;
        private double _normalHeight;

        /// <summary>
        /// Pixel width of the info column when collapsed, used as both its MinWidth and MaxWidth so
        /// the user cannot drag it wider.
        /// </summary>
        private const double COLLAPSED_WIDTH = 28.0;
        /// <summary>
        /// Width given to the info column on expand when no width was saved for its key.
        /// </summary>
        private const double DEFAULT_WIDTH = 50.0;
        /// <summary>
        /// Last expanded width of each info column, keyed by the toggle button's Tag (the view
        /// model) or, if the Tag is null, by the grid itself.
        /// </summary>
        private readonly Dictionary<object, double> _savedWidths = new();

        /// <summary>
        /// May be null; register and unregister then return without doing anything.
        /// </summary>
        private readonly IWindowLayoutService _windowLayoutService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Chart view model this panel tracks, used as the layout-service key source and as the
        /// target for geometry writes. It is reassigned on every DataContext change and by
        /// ApplyCorrectTemplate.
        /// </summary>
        private BaseChartViewModel _currentViewModel;

        /// <summary>
        /// The layout service is optional, but a null dialog service throws. Event hookups are made
        /// here so that DataContext changes made before Loaded are still handled.
        /// </summary>
        public ChartWindowView(IWindowLayoutService windowLayoutService, IDialogService dialogService)
        {
            InitializeComponent();
            SizeChanged += ChartWindowView_SizeChanged;

            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _windowLayoutService = windowLayoutService;

            Loaded += ChartWindowView_Loaded;
            Unloaded += ChartWindowView_Unloaded;
            DataContextChanged += ChartWindowView_DataContextChanged;

            DebugHelper.Log(DebugLevel.Info, "ChartWindowView", "✅ ChartWindowView créé avec service de layout");
        }

        /// <summary>
        /// Only FFT charts receive the container size here; every chart type also gets its size
        /// stored through OnRenderSizeChanged.
        /// </summary>
        private void ChartWindowView_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // 🎯 INJECTER LA TAILLE APRÈS LE XAML
            if (this.DataContext is FFTChartViewModel vm)
            {
                // Sizes are truncated to whole pixels, so a width of 812.7 arrives as 812.
                vm.OnContainerResized((int)e.NewSize.Width, (int)e.NewSize.Height);
            }
        }

        /// <summary>
        /// Order matters: the template must be applied before the chart viewer exists, the layout
        /// registration needs the parent Window (only reachable once the control is in the tree),
        /// and position restore needs the canvas and this control to have actual sizes.
        /// </summary>
        private void ChartWindowView_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            DebugHelper.Log(DebugLevel.Info, "ChartWindowView", "✅ ChartWindowView chargé: " + DataContext?.GetType().Name);

            // Appliquer le bon template basé sur le type de chart
            ApplyCorrectTemplate();

            // Mettre à jour la visibilité des charts
            UpdateChartVisibility();

            // S'enregistrer pour le suivi du layout
            RegisterWindowForLayoutTracking();

            // Restaurer la position sauvegardée
            RestoreWindowPosition();

            // Fixer le bouton "pointer" par défaut s'il existe (IsChecked par défaut dans XAML)
            // Ensure pointer is checked by default
            if (pointerPB != null && pointerPB.IsChecked != true)
                pointerPB.IsChecked = true;

            // Attach exclusivity handlers for tool buttons
            AttachExclusivityHandlers();

            // Ensure MouseUsage matches current exclusive state after load
            var cvInit = GetChartViewer();
            // The pointer is checked above before the handlers are attached, so PointerPB_Checked
            // did not run for it; the viewer's mouse mode and cursor are therefore set directly
            // here. The viewer is null if the template has not produced one yet.
            if (cvInit != null)
            {
                if (pointerPB?.IsChecked == true)
                {
                    cvInit.MouseUsage = ChartDirector.WinChartMouseUsage.Default;
                    cvInit.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Attach mutual exclusivity handlers so only one tool is active at a time.
        /// </summary>
        private void AttachExclusivityHandlers()
        {
            // Each handler is paired with a removal in DetachExclusivityHandlers; Unloaded calls
            // that, so a later Loaded attaches them again without doubling them.
            if (pointerPB != null)
            {
                pointerPB.Checked += PointerPB_Checked;
                // Because the pointer's Unchecked also runs ZoomPB_Unchecked, clicking the pointer
                // off while no zoom button is on immediately re-checks it, so one tool always
                // stays selected.
                pointerPB.Unchecked += ZoomPB_Unchecked; // reuse Unchecked helper to restore pointer when needed
            }

            if (cursor1Toggle != null)
            {
                cursor1Toggle.Checked += Cursor1Toggle_Checked;
            }

            if (cursor2Toggle != null)
            {
                cursor2Toggle.Checked += Cursor2Toggle_Checked;
            }

            if (zoomInPB != null)
            {
                zoomInPB.Checked += ZoomInPB_Checked;
                zoomInPB.Unchecked += ZoomPB_Unchecked;
            }

            if (zoomOutPB != null)
            {
                zoomOutPB.Checked += ZoomOutPB_Checked;
                zoomOutPB.Unchecked += ZoomPB_Unchecked;
            }
        }

        /// <summary>
        /// Nettoyage quand la vue est déchargée
        /// </summary>
        private void ChartWindowView_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Remove handlers
            DetachExclusivityHandlers();
            // Releases the ChartId entry so the layout service no longer tracks this panel after
            // it leaves the tree.
            UnregisterWindowFromLayoutTracking();
        }

        /// <summary>
        /// Mirror of AttachExclusivityHandlers; every handler added there is removed here.
        /// </summary>
        private void DetachExclusivityHandlers()
        {
            if (pointerPB != null)
            {
                pointerPB.Checked -= PointerPB_Checked;
                pointerPB.Unchecked -= ZoomPB_Unchecked;
            }

            if (cursor1Toggle != null)
            {
                cursor1Toggle.Checked -= Cursor1Toggle_Checked;
            }

            if (cursor2Toggle != null)
            {
                cursor2Toggle.Checked -= Cursor2Toggle_Checked;
            }

            if (zoomInPB != null)
            {
                zoomInPB.Checked -= ZoomInPB_Checked;
                zoomInPB.Unchecked -= ZoomPB_Unchecked;
            }

            if (zoomOutPB != null)
            {
                zoomOutPB.Checked -= ZoomOutPB_Checked;
                zoomOutPB.Unchecked -= ZoomPB_Unchecked;
            }
        }

        /// <summary>
        /// Gestion du changement de DataContext - NE RECRÉE PAS les charts
        /// </summary>
        private void ChartWindowView_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // Unregistering must happen first, while _currentViewModel still points at the old
            // view model, because ApplyCorrectTemplate replaces it with the new one. Charts are
            // not rebuilt; only the template and registration change.
            DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"🔄 DataContext changé: {e.OldValue?.GetType().Name} → {e.NewValue?.GetType().Name}");

            // Se désenregistrer de l'ancien ViewModel
            UnregisterWindowFromLayoutTracking();

            // Appliquer le template et configurer
            ApplyCorrectTemplate();

            // S'enregistrer avec le nouveau ViewModel
            _currentViewModel = e.NewValue as BaseChartViewModel;
            // Re-registers under the new view model's ChartId. If the new DataContext is not a
            // BaseChartViewModel, _currentViewModel is now null and registration is skipped.
            RegisterWindowForLayoutTracking();
        }

        /// <summary>
        /// Applique le template correct basé sur le type de chart
        /// LE DataContext EST DÉJÀ DÉFINI - NE PAS LE RECRÉER
        /// </summary>
        private void ApplyCorrectTemplate()
        {
            // Uses the existing DataContext as is. TrendTable charts get the TrendTableTemplate
            // resource and every other chart type gets ChartTemplate; a non-chart DataContext
            // leaves the current template untouched. Errors are logged and swallowed.
            try
            {
                // LE DATACONTEXT EST DÉJÀ DÉFINI PAR MAINWINDOW
                // NE PAS CRÉER DE NOUVEAU VIEWMODEL

                if (DataContext is BaseChartViewModel viewModel)
                {
                    _currentViewModel = viewModel;

                    // SÉLECTIONNER LE BON TEMPLATE BASÉ SUR LE TYPE DE CHART
                    DataTemplate templateToUse = null;

                    // Example: a view model with ChartType TrendTable goes to the table template,
                    // while an FFT or Orbit chart goes to ChartTemplate.
                    if (viewModel.ChartType == ChartType.TrendTable)
                    {
                        templateToUse = Resources["TrendTableTemplate"] as DataTemplate;
                        DebugHelper.Log(DebugLevel.Debug, "ChartWindowView", $"📊 Application du TrendTableTemplate pour: {viewModel.Title}");
                    }
                    else
                    {
                        templateToUse = Resources["ChartTemplate"] as DataTemplate;
                        DebugHelper.Log(DebugLevel.Debug, "ChartWindowView", $"📈 Application du ChartTemplate pour: {viewModel.Title} ({viewModel.ChartType})");
                    }

                    // APPLIQUER LE TEMPLATE AU CONTROLE CONTENT
                    if (templateToUse != null && ContentCanvas != null)
                    {
                        // Setting ContentTemplate makes ContentCanvas build the template's visual
                        // tree; the chart viewer and scrollbar that the later handlers look up
                        // only exist after this.
                        ContentCanvas.ContentTemplate = templateToUse;
                        DebugHelper.Log(DebugLevel.Debug, "ChartWindowView", $"✅ Template appliqué avec succès");
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Warning, "ChartWindowView", $"⚠️ Template ou ContentCanvas null");
                    }
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, "ChartWindowView", $"⚠️ DataContext n'est pas un BaseChartViewModel");
                }
            }
            catch (System.Exception ex)
            {
                DebugHelper.LogException("ChartWindowView", ex, "Erreur ApplyCorrectTemplate");
            }
        }

        /// <summary>
        /// Runs when a chart viewer inside the template loads. It first hands the viewer to the
        /// view model set on this control, then resolves the view model seen by the viewer itself
        /// and runs the type-specific renderer setup. If no DataContext is found, setup is skipped.
        /// </summary>
        private void ChartViewer_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (sender is ChartDirector.WPFChartViewer chartViewer)
                {
                    // ✅ CONNEXION VIEWMODEL <-> VIEWER
                    if (DataContext is BaseChartViewModel baseVm)
                    {
                        // Connexion du ViewModel au viewer
                        baseVm.SetChartViewer(chartViewer);
                        DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ ChartViewer connecté: {baseVm.GetType().Name}");
                    }

                    // Récupérer le DataContext : local d'abord, sinon en remontant l'arbre visuel
                    object dataContext = chartViewer.DataContext ?? FindDataContext(chartViewer);

                    if (dataContext == null)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "ChartWindowView", "ChartViewer_Loaded: Impossible de trouver le DataContext");
                        return;
                    }

                    // Appel de la logique d'initialisation (scrollbar etc.)
                    InitializeRendererForViewModel(chartViewer, dataContext);
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, "ChartWindowView", "ChartViewer_Loaded: sender n'est pas un WPFChartViewer");
                }
            }
            catch (System.Exception ex)
            {
                DebugHelper.LogException("ChartWindowView", ex, "Erreur ChartViewer_Loaded");
            }
        }


        /// <summary>
        /// Trouve le DataContext en remontant l'arbre visuel
        /// </summary>
        private object FindDataContext(System.Windows.DependencyObject element)
        {
            // Starts at the parent, so the element's own DataContext is not checked. It returns
            // the first non-null DataContext up the visual tree, or this control's DataContext if
            // none is found.
            var current = System.Windows.Media.VisualTreeHelper.GetParent(element);
            while (current != null)
            {
                if (current is FrameworkElement fe && fe.DataContext != null)
                    return fe.DataContext;
                current = System.Windows.Media.VisualTreeHelper.GetParent(current);
            }
            return this.DataContext; // Fallback: DataContext de ChartWindowView
        }

        /// <summary>
        /// Initialise le renderer approprié pour le ViewModel
        /// </summary>
        private async void InitializeRendererForViewModel(ChartDirector.WPFChartViewer chartViewer, object viewModel)
        {
            // The first matching type wins, tested in this order: Orbit, TimeHistory, Time, FFT,
            // Trend, then any other BaseChartViewModel. In each renderer branch,
            // InitializeRenderer runs before ApplySettingsAndSubscriptions.
            if (viewModel is OrbitChartViewModel orbitVm)
            {
                try
                {
                    orbitVm.InitializeRenderer(chartViewer);
                    // The Orbit settings load is awaited, so ApplySettingsAndSubscriptions only
                    // runs once settings are in place; the UI thread stays free while waiting.
                    await orbitVm.InitializeFromSettingsAsync();
                    orbitVm.ApplySettingsAndSubscriptions();
                    DebugHelper.Log(DebugLevel.Info, "ChartWindowView",
                        $"✅ OrbitRenderer initialisé pour: {orbitVm.Title}, Canaux: {orbitVm.ChannelXName} vs {orbitVm.ChannelYName}");
                }
                catch (System.Exception ex)
                {
                    DebugHelper.LogException("ChartWindowView", ex, "Erreur initialisation Orbit");
                }
            }
            else if (viewModel is TimeHistoryChartViewModel timeHistoryVm)
            {
                // The scrollbar is linked before settings and subscriptions are applied. If no
                // horizontal scrollbar is found, the chart runs without one.
                timeHistoryVm.InitializeRenderer(chartViewer);

                // ✅ CONFIGURER LA SCROLLBAR
                var scrollbar = FindScrollBarInTemplate(chartViewer);
                if (scrollbar != null)
                {
                    timeHistoryVm.ConfigureScrollbar(scrollbar);
                    DebugHelper.Log(DebugLevel.Info, "ChartWindowView",
                        $"✅ Scrollbar connectée pour TimeHistory: {timeHistoryVm.Title}");
                }

                timeHistoryVm.ApplySettingsAndSubscriptions();
                DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ TimeHistoryRenderer initialisé pour: {timeHistoryVm.Title}");
            }
            else if (viewModel is TimeChartViewModel timeVm)
            {
                timeVm.InitializeRenderer(chartViewer);
                timeVm.ApplySettingsAndSubscriptions();
                DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ TimeRenderer initialisé pour: {timeVm.Title}");
            }
            else if (viewModel is FFTChartViewModel fftVm)
            {
                fftVm.InitializeRenderer(chartViewer);
                fftVm.ApplySettingsAndSubscriptions();
                // For FFT, the scrollbar is linked after settings are applied, and the search
                // result is passed on even when it is null.
                fftVm.ConfigureScrollbar(FindScrollBarInTemplate(chartViewer));
                DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ FFT renderer initialisé pour: {fftVm.Title}");
            }
            else if (viewModel is TrendChartViewModel trendVm)
            {
                // Same sequence as TimeHistory: renderer, optional scrollbar, then settings and
                // subscriptions.
                trendVm.InitializeRenderer(chartViewer);

                // ✅ CONFIGURER LA SCROLLBAR
                var scrollbar = FindScrollBarInTemplate(chartViewer);
                if (scrollbar != null)
                {
                    trendVm.ConfigureScrollbar(scrollbar);
                    DebugHelper.Log(DebugLevel.Info, "ChartWindowView",
                        $"✅ Scrollbar connectée pour Trend: {trendVm.Title}");
                }

                trendVm.ApplySettingsAndSubscriptions();
                DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ TrendRenderer initialisé pour: {trendVm.Title}");
            }
            else if (viewModel is BaseChartViewModel baseVm)
            {
                // Pour les BaseChartViewModel non spécialisés (TrendTable, etc.)
                DebugHelper.Log(DebugLevel.Debug, "ChartWindowView",
                    $"📊 ChartViewer chargé pour: {baseVm.Title} ({baseVm.ChartType}) - Pas de renderer spécifique");
            }
            else
            {
                DebugHelper.Log(DebugLevel.Warning, "ChartWindowView",
                    $"⚠️ Type de ViewModel non reconnu: {viewModel.GetType().Name}");
            }
        }

        #endregion

        #region Gestion de l'enregistrement de layout

        /// <summary>
        /// S'enregistre auprès du service de layout
        /// </summary>
        private void RegisterWindowForLayoutTracking()
        {
            // Needs both a tracked view model and a layout service; without either, nothing is
            // registered.
            if (_currentViewModel == null || _windowLayoutService == null)
                return;

            try
            {
                // Returns null until this control is inside a Window, which is why registration
                // runs again from Loaded after the DataContext change.
                var window = System.Windows.Window.GetWindow(this);
                if (window != null)
                {
                    // Registration is keyed by ChartId, the same key that
                    // UnregisterWindowFromLayoutTracking removes.
                    _windowLayoutService.RegisterWindow(_currentViewModel.ChartId, window, _currentViewModel);
                    DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ Fenêtre enregistrée pour layout: {_currentViewModel.Title}");
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, "ChartWindowView", "⚠️ Impossible de trouver la Window parente pour l'enregistrement");
                }
            }
            catch (System.Exception ex)
            {
                DebugHelper.LogException("ChartWindowView", ex, "Erreur enregistrement fenêtre");
            }
        }

        /// <summary>
        /// Se désenregistre du service de layout
        /// </summary>
        private void UnregisterWindowFromLayoutTracking()
        {
            // Uses the view model currently held, so callers that switch view models must
            // unregister before _currentViewModel changes.
            if (_currentViewModel == null || _windowLayoutService == null)
                return;

            try
            {
                // Any exception from the service is logged and not rethrown, so unload and close
                // continue.
                _windowLayoutService.UnregisterWindow(_currentViewModel.ChartId);
                DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ Fenêtre désenregistrée: {_currentViewModel.Title}");
            }
            catch (System.Exception ex)
            {
                DebugHelper.LogException("ChartWindowView", ex, "Erreur désenregistrement fenêtre");
            }
        }

        /// <summary>
        /// Restaure la position et taille depuis le ViewModel
        /// </summary>
        private void RestoreWindowPosition()
        {
            // Applies saved position, size, z-order and maximized state in that order, so a
            // maximized chart ends up covering the canvas regardless of the saved geometry. Looks
            // for a Canvas as direct parent first, then up the visual tree.
            if (_currentViewModel == null)
                return;

            try
            {
                // TROUVER LE CANVAS PARENT
                var parentCanvas = this.Parent as Canvas ?? this.FindParent<Canvas>(this);

                if (parentCanvas != null)
                {
                    // RESTAURER LA POSITION
                    // 0, 0 is the position of a chart never placed; a chart at the left or top
                    // edge has one coordinate 0.
                    if (_currentViewModel.XPosition >= 0 && _currentViewModel.YPosition >= 0 &&
                        (_currentViewModel.XPosition > 0 || _currentViewModel.YPosition > 0))
                    {
                        // VÉRIFIER QUE LA POSITION EST DANS LE CANVAS
                        double safeX = Math.Max(0, Math.Min(_currentViewModel.XPosition,
                            parentCanvas.ActualWidth - this.ActualWidth));
                        // Each coordinate is clamped to keep the panel inside the canvas. Example:
                        // canvas 1000 wide, panel 400 wide, saved X 800 → Min(800, 600) = 600 →
                        // Max(0, 600) = 600. If the panel is wider than the canvas, the upper
                        // bound is negative and X becomes 0.
                        double safeY = Math.Max(0, Math.Min(_currentViewModel.YPosition,
                            parentCanvas.ActualHeight - this.ActualHeight));

                        Canvas.SetLeft(this, safeX);
                        Canvas.SetTop(this, safeY);

                        DebugHelper.Log(DebugLevel.Info, "ChartWindowView",
                            $"📍 Position restaurée : X={safeX}, Y={safeY} pour {_currentViewModel.Title}");
                    }

                    // RESTAURER LA TAILLE
                    if (_currentViewModel.Width > 0 && _currentViewModel.Height > 0)
                    {
                        // The saved size is raised to at least 400 × 100, the same minimum used by
                        // the resize grip. Example: saved 300 × 250 becomes 400 × 250.
                        this.Width = Math.Max(400, _currentViewModel.Width);
                        this.Height = Math.Max(100, _currentViewModel.Height);

                        DebugHelper.Log(DebugLevel.Info, "ChartWindowView",
                            $"📐 Taille restaurée: {this.Width}x{this.Height} pour {_currentViewModel.Title}");
                    }

                    // RESTAURER LE Z-INDEX
                    if (_currentViewModel.ZIndex > 0)
                    {
                        // A saved z-index of 0 or below is left unapplied, so the panel keeps its
                        // current z-index.
                        Panel.SetZIndex(this, _currentViewModel.ZIndex);
                    }

                    // Si le chart était maximisé, le remettre en état maximisé
                    if (_currentViewModel.IsMaximized)
                    {
                        // Stores the pre-maximize size from the current ActualWidth and
                        // ActualHeight, which are the values just restored if a layout pass has
                        // already run.
                        MaximizeToCanvas(parentCanvas);
                        DebugHelper.Log(DebugLevel.Info, "ChartWindowView",
                            $"🔲 État maximisé restauré pour {_currentViewModel.Title}");
                    }
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, "ChartWindowView",
                        $"⚠️ Pas de Canvas parent pour restaurer la position de {_currentViewModel.Title}");
                }
            }
            catch (System.Exception ex)
            {
                DebugHelper.LogException("ChartWindowView", ex, "Erreur restauration position");
            }
        }

        /// <summary>
        /// Méthode pour maximiser DANS LE CANVAS (utilisée par MainWindow)
        /// </summary>
        private void MaximizeToCanvas(Canvas parentCanvas)
        {
            // Does nothing when already maximized or with no canvas. Unlike MaximizeButton_Click,
            // it writes only IsMaximized and ZIndex to the view model, not position or size.
            if (parentCanvas == null || _isMaximized) return;

            try
            {
                // SAUVEGARDER L'ÉTAT ACTUEL
                _originalQuadrant = GetCurrentQuadrant(); // Sauvegarde le quadrant actuel
                // Saved so that a later restore from MaximizeButton_Click can bring back this
                // size.
                _normalWidth = this.ActualWidth;
                _normalHeight = this.ActualHeight;

                // POSITIONNER EN (0,0) POUR COUVRIR TOUT LE CANVAS
                Canvas.SetLeft(this, 0);
                Canvas.SetTop(this, 0);

                // REDIMENSIONNER POUR COUVRIR TOUT LE CANVAS
                this.Width = parentCanvas.ActualWidth;
                this.Height = parentCanvas.ActualHeight;

                // ✅ PASSER AU PREMIER PLAN (garantit le ZIndex le plus élevé)
                BringToFrontMaximized(parentCanvas);

                // Set only after sizing and raising succeed; if an exception is thrown earlier,
                // the panel is not marked as maximized.
                _isMaximized = true;

                // Mettre à jour le ViewModel
                if (_currentViewModel != null)
                {
                    _currentViewModel.IsMaximized = true;
                    _currentViewModel.ZIndex = Panel.GetZIndex(this);
                }

                DebugHelper.Log(DebugLevel.Info, "ChartWindowView",
                    $"🔲 Chart maximisé dans le Canvas (Q{_originalQuadrant}) ZIndex={Panel.GetZIndex(this)}");
            }
            catch (System.Exception ex)
            {
                DebugHelper.LogException("ChartWindowView", ex, "Erreur maximisation");
            }
        }


        #endregion

        #region Gestion auto-update charts


        /// <summary>
        /// Re-evaluates the active flag whenever the panel is moved into a different visual parent,
        /// for example another dock document.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            UpdateChartVisibility();
        }


        /// <summary>
        /// Met à jour la visibilité des charts selon leur onglet actif
        /// </summary>
        private void UpdateChartVisibility()
        {
            // Marks the view model active only when an ancestor dock document is found and that
            // document reports IsActive; with no such document, the chart is marked inactive.
            if (DataContext is BaseChartViewModel viewModel)
            {
                AvalonDock.Layout.LayoutDocument? parentDocument =
                    this.FindParent<AvalonDock.Layout.LayoutDocument>();
                viewModel.IsActive = parentDocument?.IsActive ?? false;
            }
        }

        #endregion

        #region Drag et redimensionnement pour Windows 7

        /// <summary>
        /// Gestionnaire pour commencer le glissement
        /// </summary>
        private void HeaderBorder_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Vérifier que c'est bien le bouton gauche
            if (e.ButtonState != System.Windows.Input.MouseButtonState.Pressed)
                return;

            // Starting a drag also raises the panel so it is not hidden behind others while it
            // moves.
            _isDragging = true;
            _clickPosition = e.GetPosition(this);
            // Capture keeps move and release events coming to the header even when the pointer
            // moves faster than the panel and leaves it.
            headerBorder.CaptureMouse();

            // PASSER AU PREMIER PLAN
            BringToFrontLocal();
            SetContentUpdates();

            e.Handled = true;
        }

        /// <summary>
        /// Gestionnaire pour le déplacement
        /// </summary>
        private void HeaderBorder_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Dragging only works when the direct parent is a Canvas; nested placements do not
            // move.
            if (!_isDragging)
                return;

            var parentCanvas = this.Parent as Canvas;
            if (parentCanvas == null)
                return;

            // New left/top is the pointer position in canvas coordinates minus the grab offset.
            // Example: pointer at (900, 300), grabbed at (50, 20) → (850, 280).
            var currentPosition = e.GetPosition(parentCanvas);
            var deltaX = currentPosition.X - _clickPosition.X;
            var deltaY = currentPosition.Y - _clickPosition.Y;

            // Limiter le mouvement dans le canvas
            double maxX = parentCanvas.ActualWidth - this.ActualWidth;
            double maxY = parentCanvas.ActualHeight - this.ActualHeight;

            // Clamped to 0..canvas minus panel size. Example: canvas 1000, panel 400 → maxX 600,
            // so 850 becomes 600. A panel larger than the canvas gives a negative max, which
            // Max(0, …) turns into 0.
            deltaX = Math.Max(0, Math.Min(deltaX, maxX));
            deltaY = Math.Max(0, Math.Min(deltaY, maxY));

            Canvas.SetLeft(this, deltaX);
            Canvas.SetTop(this, deltaY);

            e.Handled = true;
        }

        /// <summary>
        /// Gestionnaire pour terminer le glissement
        /// </summary>
        private void HeaderBorder_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_isDragging)
                return;

            // The view model position is written only once on release, not on every move.
            _isDragging = false;
            headerBorder.ReleaseMouseCapture();

            SetContentUpdates();

            // Mettre à jour la position dans le ViewModel
            UpdateViewModelPosition();

            e.Handled = true;
        }

        /// <summary>
        /// Gestion du mouse down sur la poignée de redimensionnement
        /// </summary>
        private void ResizeGrip_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The MainWindow flag is set before any geometry changes so MainWindow can tell a user
            // resize apart from its own layout changes; ResizeGrip_MouseUp clears it.
            if (e.ChangedButton != MouseButton.Left)
                return;

            // --- FLAG GLOBAL : signale qu'un redimensionnement manuel est en cours ---
            (System.Windows.Window.GetWindow(this) as MainWindow)?.SetUserResizingChart(true);
            // ------------------------------------------------------------------------

            // PASSER AU PREMIER PLAN LORS DU REDIMENSIONNEMENT
            BringToFrontLocal();

            _isResizing = true;
            // Start point is taken in window coordinates, so the delta does not shift as the panel
            // itself grows under the pointer.
            _resizeStartPoint = e.GetPosition(System.Windows.Window.GetWindow(this));
            _resizeStartSize = new Size(this.ActualWidth, this.ActualHeight);
            // Capture is required: ResizeGrip_MouseMove ignores events unless the grip still holds
            // it.
            ResizeGripBorder.CaptureMouse();

            SetContentUpdates();
            e.Handled = true;
        }

        /// <summary>
        /// Gestion du mouse move pour le redimensionnement
        /// </summary>
        private void ResizeGrip_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Without both the flag and the capture, moves are ignored, for example after capture
            // is lost to another window.
            if (!_isResizing || !ResizeGripBorder.IsMouseCaptured)
                return;

            var currentPoint = e.GetPosition(System.Windows.Window.GetWindow(this));
            var deltaX = currentPoint.X - _resizeStartPoint.X;
            var deltaY = currentPoint.Y - _resizeStartPoint.Y;

            // Size is the start size plus the total pointer delta, floored at 400 × 100. Example:
            // start 500 × 300, pointer moved (+120, −250) → 620 × Max(100, 50) = 620 × 100.
            var newWidth = Math.Max(400, _resizeStartSize.Width + deltaX);
            var newHeight = Math.Max(100, _resizeStartSize.Height + deltaY);

            // LIMITER AU CANVAS PARENT
            var parentCanvas = this.Parent as Canvas;
            if (parentCanvas != null)
            {
                var left = Canvas.GetLeft(this);
                var top = Canvas.GetTop(this);

                // S'assurer que la fenêtre reste dans le canvas
                newWidth = Math.Min(newWidth, parentCanvas.ActualWidth - left - 2);
                // The size is then capped so the panel stops 2 pixels short of the canvas right
                // and bottom edges. Example: canvas 1200 wide, left 500, computed width 900 →
                // Min(900, 698) = 698.
                newHeight = Math.Min(newHeight, parentCanvas.ActualHeight - top - 2);
            }

            // Changes of one pixel or less are skipped, which avoids setting Width and Height on
            // every tiny mouse move.
            if (Math.Abs(this.ActualWidth - newWidth) > 1 || Math.Abs(this.ActualHeight - newHeight) > 1)
            {
                this.Width = newWidth;
                this.Height = newHeight;

                // Mettre à jour le ViewModel
                if (_currentViewModel != null)
                {
                    // Size is pushed to the view model during the resize; position and z-index are
                    // written on release through UpdateViewModelPosition.
                    _currentViewModel.Width = this.Width;
                    _currentViewModel.Height = this.Height;
                }
            }

            e.Handled = true;
        }

        /// <summary>
        /// Gestion du mouse up pour terminer le redimensionnement
        /// </summary>
        private void ResizeGrip_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only a left-button release that ends an active resize is handled.
            if (e.ChangedButton != MouseButton.Left)
                return;

            if (!_isResizing)
                return;

            _isResizing = false;
            ResizeGripBorder.ReleaseMouseCapture();

            SetContentUpdates();

            // Mettre à jour la position et taille dans le ViewModel
            UpdateViewModelPosition();

            e.Handled = true;

            // --- SIGNALER PAR MainWindow QUE L'UTILISATEUR A FINI DE REDIMENSIONNER ---
            (System.Windows.Window.GetWindow(this) as MainWindow)?.SetUserResizingChart(false);
        }

        #endregion

        #region Gestion premier plan

        /// <summary>
        /// Puts this panel one above the highest z-index among its siblings and saves that value to
        /// the view model. Example: siblings at 3 and 7 → this becomes 8. With no siblings, or only
        /// siblings at 0 or below, it becomes 1. Errors are ignored.
        /// </summary>
        private void BringToFrontLocal()
        {
            try
            {
                var parent = this.Parent as Canvas;
                if (parent == null)
                    return;

                // Trouver le Z-Index maximum parmi tous les charts
                int maxZIndex = 0;
                // This panel's own z-index is excluded, so clicking the top panel again still
                // gives max-of-others + 1 rather than growing without limit.
                foreach (UIElement child in parent.Children)
                {
                    if (child != this)
                    {
                        int childZIndex = Panel.GetZIndex(child);
                        if (childZIndex > maxZIndex)
                            maxZIndex = childZIndex;
                    }
                }

                // Ce chart devient premier plan (maxZIndex + 1)
                int newZIndex = maxZIndex + 1;
                Panel.SetZIndex(this, newZIndex);

                // Mettre à jour le ViewModel avec le NOUVEAU Z-Index (persistance)
                if (_currentViewModel != null)
                {
                    _currentViewModel.ZIndex = newZIndex;
                }
            }
            catch (System.Exception)
            {
                // En cas d'erreur, ignorer silencieusement
            }
        }

        /// <summary>
        /// First renumbers every child to 1..n, then places this panel 1000 above the highest of
        /// the others. Example: children at 5, 2, 9 with this one at 2 → renumbered to 2, 1, 3 →
        /// others' max 3 → this becomes 1003.
        /// </summary>
        private void BringToFrontMaximized(Canvas parent)
        {
            try
            {
                if (parent == null)
                    return;

                // NORMALISER TOUS LES Z-INDEX POUR ÉVITER LES CONFLITS
                NormalizeAllZIndexes(parent);

                // Trouver le Z-Index max après normalisation
                int maxZIndex = 0;
                foreach (UIElement child in parent.Children)
                {
                    if (child != this)
                    {
                        int childZIndex = Panel.GetZIndex(child);
                        if (childZIndex > maxZIndex)
                            maxZIndex = childZIndex;
                    }
                }

                // Z-Index élevé pour le maximisé
                int newZIndex = maxZIndex + 1000; // +1000 pour maximisé
                // The +1000 gap keeps the maximized panel above the others even after several of
                // them are raised by BringToFrontLocal, since each raise only adds 1.
                Panel.SetZIndex(this, newZIndex);

                // Mettre à jour le ViewModel avec le NOUVEAU Z-Index (persistance)
                if (_currentViewModel != null)
                {
                    _currentViewModel.ZIndex = newZIndex;
                }
            }
            catch (System.Exception)
            {
                // En cas d'erreur, ignorer silencieusement
            }
        }

        /// <summary>
        /// Compresses all children's z-indexes into 1..n while keeping their relative order.
        /// Example: 4, 40, 12 → 1, 3, 2. Children with equal z-index may end up in any order among
        /// themselves, as List.Sort is not stable.
        /// </summary>
        private void NormalizeAllZIndexes(Canvas parent)
        {
            try
            {
                if (parent == null || parent.Children.Count == 0)
                    return;

                var allCharts = new List<(UIElement element, int currentZIndex)>();

                // Collecter tous les charts avec leurs Z-Index actuels
                foreach (UIElement child in parent.Children)
                {
                    // Every child of the canvas is included, not only chart panels.
                    allCharts.Add((child, Panel.GetZIndex(child)));
                }

                // Trier par Z-Index croissant
                allCharts.Sort((a, b) => a.currentZIndex.CompareTo(b.currentZIndex));

                // Réassigner des Z-Index séquentiels (1, 2, 3, ...)
                for (int i = 0; i < allCharts.Count; i++)
                {
                    var chart = allCharts[i].element;
                    // A new z-index is written to each child; for chart panels, the new value is
                    // also copied into that panel's own view model so the order persists.
                    int newZIndex = i + 1; // Z-Index commence à 1

                    Panel.SetZIndex(chart, newZIndex);

                    // Mettre à jour le ViewModel
                    if (chart is ChartWindowView chartWindow && chartWindow._currentViewModel != null)
                    {
                        chartWindow._currentViewModel.ZIndex = newZIndex;
                    }
                }
            }
            catch (System.Exception)
            {
                // En cas d'erreur, ignorer silencieusement
            }
        }

        /// <summary>
        /// Bubbling handler: a click that reaches the panel and did not start on a control raises
        /// the panel, and the event is marked handled so it goes no further.
        /// </summary>
        private void ChartWindowView_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (IsInteractiveElement(e.OriginalSource as DependencyObject))
                return;

            BringToFrontLocal();
            e.Handled = true;
        }

        /// <summary>
        /// Tunnelling handler: raises the panel before the clicked child sees the click, but leaves
        /// the event unhandled so the child still gets it. Grip clicks are skipped because
        /// ResizeGrip_MouseDown raises the panel itself.
        /// </summary>
        private void ChartWindowView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;

            if (IsInteractiveElement(source) || IsResizeGripElement(source))
                return;

            BringToFrontLocal();
            // Left false on purpose so that drag, chart and toolbar handlers below still run.
            e.Handled = false;
        }

        /// <summary>
        /// Vérifie si l'élément est la poignée de redimensionnement ou en fait partie
        /// </summary>
        private bool IsResizeGripElement(DependencyObject element)
        {
            // Returns true for the grip border itself, for an element named as the grip or its
            // path, or for anything up to five visual levels under the grip border.
            if (element == null) return false;

            // Vérifier directement si c'est ResizeGripBorder
            if (element == ResizeGripBorder)
                return true;

            // Vérifier par le nom de l'élément (sûr car c'est un élément connu du XAML)
            if (element is FrameworkElement fe)
            {
                if (fe.Name == "ResizeGripBorder" || fe.Name == "ResizeGripPath")
                    return true;
            }

            // Remonter l'arbre pour vérifier si l'élément fait partie du ResizeGrip
            DependencyObject current = element;
            // The ancestor walk stops after five levels (the element and four parents), so a
            // deeper child of the grip is not recognised.
            int maxDepth = 5;
            int depth = 0;

            while (current != null && depth < maxDepth)
            {
                if (current == ResizeGripBorder)
                    return true;

                if (current is FrameworkElement currentFe && currentFe.Name == "ResizeGripBorder")
                    return true;

                current = VisualTreeHelper.GetParent(current);
                depth++;
            }

            return false;
        }

        /// <summary>
        /// Returns true for input controls and for anything within five visual levels of a button,
        /// thumb, scrollbar or grid splitter. Plain text or shapes inside a button count because
        /// their ancestor is a ButtonBase.
        /// </summary>
        private bool IsInteractiveElement(DependencyObject element)
        {
            if (element == null) return false;

            if (element is System.Windows.Controls.Primitives.ButtonBase ||
                element is System.Windows.Controls.Primitives.Thumb ||
                element is System.Windows.Controls.Primitives.ScrollBar ||
                element is System.Windows.Controls.TextBox ||
                element is System.Windows.Controls.ComboBox ||
                element is System.Windows.Controls.Slider ||
                element is GridSplitter ||
                element is System.Windows.Controls.CheckBox ||
                element is System.Windows.Controls.RadioButton)
                return true;

            // The walk starts at the element itself, so depth 0 repeats the first type test for
            // the four ancestor types.
            DependencyObject current = element;
            int maxDepth = 5;
            int depth = 0;

            while (current != null && depth < maxDepth)
            {
                if (current is System.Windows.Controls.Primitives.ButtonBase ||
                    current is System.Windows.Controls.Primitives.Thumb ||
                    current is System.Windows.Controls.Primitives.ScrollBar ||
                    current is GridSplitter)
                    return true;

                current = VisualTreeHelper.GetParent(current);
                depth++;
            }

            return false;
        }

        #endregion


        #region Gestion Fenêtres

        /// <summary>
        /// Met à jour la position dans le ViewModel
        /// </summary>
        private void UpdateViewModelPosition()
        {
            // Copies left, top, actual size and z-index into the view model, but only when the
            // direct parent is a Canvas. A left or top never set on the Canvas is read as NaN.
            if (_currentViewModel == null)
                return;

            try
            {
                // Récupérer la position et taille actuelles
                if (this.Parent is Canvas parentCanvas)
                {
                    _currentViewModel.XPosition = Canvas.GetLeft(this);
                    _currentViewModel.YPosition = Canvas.GetTop(this);
                    _currentViewModel.Width = this.ActualWidth;
                    _currentViewModel.Height = this.ActualHeight;
                    _currentViewModel.ZIndex = Panel.GetZIndex(this);
                }
            }
            catch (System.Exception ex)
            {
                DebugHelper.LogException("ChartWindowView", ex, "Erreur mise à jour position viewModel");
            }
        }

        /// <summary>
        /// Gestionnaire pour fermer la fenêtre
        /// </summary>
        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Deferred at Background priority so removal happens after the click has finished.
            // Nothing happens unless the panel is directly on a Canvas inside a MainWindow.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                var parentCanvas = this.Parent as Canvas;
                if (parentCanvas != null)
                {
                    var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
                    if (mainWindow != null)
                    {
                        // IMPORTANT : Se désenregistrer AVANT de fermer
                        UnregisterWindowFromLayoutTracking();

                        // Retirer du Canvas via MainWindow
                        parentCanvas.Children.Remove(this);

                        // Mettre à jour le compteur dans MainWindow
                        mainWindow.RemoveChartWindow(this);
                    }
                }
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Gestionnaire pour maximiser/démaximiser la fenêtre
        /// </summary>
        private void MaximizeButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Appel differé pour garantir que les Loaded/layout events ont completé
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Returns without clearing the resize flag only in this case, where the flag was
                // never set.
                var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
                if (mainWindow == null)
                {
                    return;
                }

                try
                {
                    // The flag is raised for the whole toggle and cleared in the finally block,
                    // which also runs for the early return when there is no panel canvas.
                    mainWindow.SetUserResizingChart(true);

                    var parentCanvas = mainWindow.GetCurrentPanelCanvas();
                    if (parentCanvas == null)
                    {
                        return;
                    }

                    // Maximizing takes the canvas from MainWindow.GetCurrentPanelCanvas rather
                    // than from this.Parent, covers it from (0, 0), and writes the full geometry
                    // to the view model.
                    if (!_isMaximized)
                    {
                        _originalQuadrant = GetCurrentQuadrant();

                        _normalWidth = this.ActualWidth;
                        _normalHeight = this.ActualHeight;

                        Canvas.SetLeft(this, 0);
                        Canvas.SetTop(this, 0);

                        this.Width = parentCanvas.ActualWidth;
                        this.Height = parentCanvas.ActualHeight;

                        BringToFrontMaximized(parentCanvas);

                        _isMaximized = true;

                        if (_currentViewModel != null)
                        {
                            _currentViewModel.IsMaximized = true;
                            _currentViewModel.XPosition = 0;
                            _currentViewModel.YPosition = 0;
                            _currentViewModel.Width = this.Width;
                            _currentViewModel.Height = this.Height;
                            _currentViewModel.ZIndex = Panel.GetZIndex(this);
                        }
                    }
                    else
                    {
                        // Restoring does not use the left and top from before maximizing; the
                        // panel goes to the origin of the grid cell recorded in _originalQuadrant,
                        // at the current canvas size.
                        var (originalPosition, quadrantWidth, quadrantHeight) =
                            mainWindow.CalculateChartLayout(_originalQuadrant,
                                                            parentCanvas.ActualWidth,
                                                            parentCanvas.ActualHeight);

                        // The saved pre-maximize size is used when it is known. Otherwise, for
                        // example when the panel was restored already maximized and never sized,
                        // the cell size is used.
                        double targetWidth = _normalWidth > 0 ? _normalWidth : quadrantWidth;
                        double targetHeight = _normalHeight > 0 ? _normalHeight : quadrantHeight;

                        Canvas.SetLeft(this, originalPosition.X);
                        Canvas.SetTop(this, originalPosition.Y);
                        this.Width = targetWidth;
                        this.Height = targetHeight;

                        BringToFrontLocal();

                        _isMaximized = false;

                        if (_currentViewModel != null)
                        {
                            _currentViewModel.IsMaximized = false;
                            _currentViewModel.XPosition = originalPosition.X;
                            _currentViewModel.YPosition = originalPosition.Y;
                            _currentViewModel.Width = targetWidth;
                            _currentViewModel.Height = targetHeight;
                            _currentViewModel.ZIndex = Panel.GetZIndex(this);
                        }
                    }
                }
                finally
                {
                    // Runs on every path after the flag was set, including exceptions, so
                    // MainWindow is not left thinking a resize is still in progress.
                    mainWindow?.SetUserResizingChart(false);
                }
            }), DispatcherPriority.Render);
        }

        private void ToggleInfoPanel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // Collapses or expands the third column of the enclosing three-column grid, saves
                // and restores its width per key, shows or hides the info scroll viewer, and
                // toggles the view model's InfoPanelState. Any error is only logged.
                if (!(sender is System.Windows.Controls.Button button)) return;

                // Le ViewModel est porté par le Tag du bouton
                object vmOrGrid = button.Tag;

                // The grid must have at least three columns; FindParentGrid already accepts only
                // grids with exactly three.
                var grid = FindParentGrid(button);
                if (grid == null || grid.ColumnDefinitions.Count < 3)
                {
                    DebugHelper.Log(DebugLevel.Debug, "ChartWindowView", "❌ Grid parent non trouvé");
                    return;
                }

                // ✅ NOUVEAU : Chercher ScrollViewer pour l'afficher/masquer
                var scrollViewer = this.FindChildByName<System.Windows.Controls.ScrollViewer>(grid, "InfoPanelScrollViewer");

                // Column index 2 (the third column) is the info panel; its actual width decides
                // the direction.
                var infoColumn = grid.ColumnDefinitions[2];
                var currentWidth = infoColumn.ActualWidth;

                // Clé unique pour savedWidths
                object key = vmOrGrid ?? grid;

                // Wider than 38 pixels counts as expanded. Example: width 180 → 180 is saved and
                // the column is pinned to 28. On the next click, 28 is not above 38, so the column
                // expands back to 180.
                if (currentWidth > 38)
                {
                    _savedWidths[key] = currentWidth;
                    infoColumn.MinWidth = COLLAPSED_WIDTH;
                    infoColumn.MaxWidth = COLLAPSED_WIDTH;
                    infoColumn.Width = new System.Windows.GridLength(COLLAPSED_WIDTH, System.Windows.GridUnitType.Pixel);

                    button.Content = "◀";
                    button.ToolTip = "Afficher le panneau";

                    // ✅ MASQUER la ScrollView
                    if (scrollViewer != null)
                        scrollViewer.Visibility = Visibility.Collapsed;

                    // MAJ CHARTSTATE
                    if (vmOrGrid is BaseChartViewModel chartVm && chartVm.InfoPanelState != null)
                        chartVm.InfoPanelState.Toggle();
                }
                else
                {
                    // With no saved width, the column opens at 50. Every expand allows 28 to 250
                    // pixels, so a saved width above 250 is shown at 250.
                    double targetWidth = _savedWidths.ContainsKey(key) ? _savedWidths[key] : DEFAULT_WIDTH;

                    infoColumn.MinWidth = COLLAPSED_WIDTH;
                    infoColumn.MaxWidth = 250;
                    infoColumn.Width = new System.Windows.GridLength(targetWidth, System.Windows.GridUnitType.Pixel);

                    button.Content = "▶";
                    button.ToolTip = "Masquer le panneau";

                    // ✅ AFFICHER la ScrollView
                    if (scrollViewer != null)
                        scrollViewer.Visibility = Visibility.Visible;

                    // MAJ CHARTSTATE
                    if (vmOrGrid is BaseChartViewModel chartVm && chartVm.InfoPanelState != null)
                        chartVm.InfoPanelState.Toggle();
                }
            }
            catch (System.Exception ex)
            {
                DebugHelper.Log(DebugLevel.Debug, "ChartWindowView", $"❌ Erreur ToggleInfoPanel: {ex.Message}");
            }
        }

        /// <summary>
        /// Maps the panel's top-left corner to a cell in a grid of 2 columns and
        /// ChartLayoutConstants.GridRows rows, numbered from 1 left to right, then top to bottom.
        /// Returns 1 when there is no MainWindow, no panel canvas, or no Canvas position set.
        /// </summary>
        private int GetCurrentQuadrant()
        {
            var mainWindow = System.Windows.Window.GetWindow(this) as MainWindow;
            if (mainWindow == null)
                return 1;

            var currentPanel = mainWindow.GetCurrentPanelCanvas();
            if (currentPanel == null)
                return 1;

            double left = Canvas.GetLeft(this);
            double top = Canvas.GetTop(this);

            // Canvas.GetLeft and Canvas.GetTop return NaN when no position was ever set on the
            // element.
            if (double.IsNaN(left) || double.IsNaN(top))
                return 1;

            // Calculer la grille actuelle
            int gridColumns = 2;
            int gridRows = ChartLayoutConstants.GridRows;
            double quadrantWidth = currentPanel.ActualWidth / gridColumns;
            double quadrantHeight = currentPanel.ActualHeight / gridRows;

            // Déterminer dans quel quadrant se trouve le chart
            int col = (int)(left / quadrantWidth);
            int row = (int)(top / quadrantHeight);

            // Limiter aux bornes de la grille
            col = Math.Max(0, Math.Min(gridColumns - 1, col));
            row = Math.Max(0, Math.Min(gridRows - 1, row));

            // Example with 2 rows: canvas 1000 × 800 → cells 500 × 400. Left 600, top 100 → col 1,
            // row 0 → 0 × 2 + 1 + 1 = 2. A corner beyond the last cell is clamped into it.
            int quadrantIndex = row * gridColumns + col + 1;

            return quadrantIndex;
        }

        /// <summary>
        /// Récupère le ChartViewer depuis le visuel - SÉCURISÉ
        /// </summary>
        private ChartDirector.WPFChartViewer GetChartViewer()
        {
            // Depth-first search under ContentCanvas for the first chart viewer; null until the
            // template has built one.
            return this.FindVisualChild<ChartDirector.WPFChartViewer>(ContentCanvas);
        }

        /// <summary>
        /// Trouve l'enfant visuel d'un type spécifique
        /// </summary>
        private T FindVisualChild<T>(System.Windows.DependencyObject parent) where T : System.Windows.DependencyObject
        {
            // Pre-order depth-first search: each child is tested before its descendants, and the
            // first match in child order is returned.
            if (parent == null) return null;

            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is T result)
                    return result;

                var childOfChild = FindVisualChild<T>(child);
                if (childOfChild != null)
                    return childOfChild;
            }

            return null;
        }


        /// <summary>
        /// Mode curseur/pointeur - désactive tous les modes spéciaux
        /// </summary>
        private void PointerPB_Checked(object sender, RoutedEventArgs e)
        {
            // The guard ignores Checked events raised while the button is no longer checked.
            // Unchecking a zoom button here triggers ZoomPB_Unchecked, which only resets the mouse
            // mode because the pointer is already checked.
            if (pointerPB?.IsChecked != true) return;

            // désactiver zoom in/out (mutually exclusive)
            if (zoomInPB != null && zoomInPB.IsChecked == true)
                zoomInPB.IsChecked = false;
            if (zoomOutPB != null && zoomOutPB.IsChecked == true)
                zoomOutPB.IsChecked = false;

            DisableZoomMode();
        }

        /// <summary>
        /// Mode zoom in - ouvre la boîte rectangulaire
        /// </summary>
        private void ZoomInPB_Checked(object sender, RoutedEventArgs e)
        {
            // Unchecking the pointer here runs ZoomPB_Unchecked, which does nothing because
            // zoom-in is already checked, so the pointer is not re-checked.
            if (zoomInPB?.IsChecked != true) return;

            // désactiver pointer & zoomOut
            if (pointerPB != null && pointerPB.IsChecked == true)
                pointerPB.IsChecked = false;
            if (zoomOutPB != null && zoomOutPB.IsChecked == true)
                zoomOutPB.IsChecked = false;

            EnableZoomMode(isZoomIn: true);
        }

        /// <summary>
        /// Mode zoom out - ouvre la boîte rectangulaire
        /// </summary>
        private void ZoomOutPB_Checked(object sender, RoutedEventArgs e)
        {
            // Mirror of ZoomInPB_Checked. Switching directly from zoom-in to zoom-out leaves
            // zoom-out checked when ZoomPB_Unchecked runs, so the pointer stays off.
            if (zoomOutPB?.IsChecked != true) return;

            // désactiver pointer & zoomIn
            if (pointerPB != null && pointerPB.IsChecked == true)
                pointerPB.IsChecked = false;
            if (zoomInPB != null && zoomInPB.IsChecked == true)
                zoomInPB.IsChecked = false;

            EnableZoomMode(isZoomIn: false);
        }

        /// <summary>
        /// Active le mode zoom avec boîte rectangulaire
        /// </summary>
        private void EnableZoomMode(bool isZoomIn)
        {
            // Without a chart viewer, neither the viewer nor the view model's zoom flag changes,
            // even though the toolbar button stays checked.
            var cv = GetChartViewer();
            if (cv == null) return;

            // Enable zoom rectangle selection
            cv.MouseUsage = isZoomIn ? ChartDirector.WinChartMouseUsage.ZoomIn : ChartDirector.WinChartMouseUsage.ZoomOut;
            // The system cursor is hidden for the whole time a zoom mode is active;
            // DisableZoomMode sets it back to the arrow.
            cv.Cursor = System.Windows.Input.Cursors.None;

            _currentViewModel?.SetZoomModeActive(true);
        }

        /// <summary>
        /// Désactive tous les modes zoom
        /// </summary>
        private void DisableZoomMode()
        {
            // Returns before clearing the view model's zoom flag when no viewer exists.
            var cv = GetChartViewer();
            if (cv == null) return;

            cv.MouseUsage = ChartDirector.WinChartMouseUsage.Default;
            cv.Cursor = System.Windows.Input.Cursors.Arrow;

            _currentViewModel?.SetZoomModeActive(false);
        }

        /// <summary>
        /// Gestion des curseurs - désactive les zooms
        /// </summary>
        private void Cursor1Toggle_Checked(object sender, RoutedEventArgs e)
        {
            // When switching to cursor mode, ensure zoom modes are disabled and zoom buttons unchecked
            if ((zoomInPB != null && zoomInPB.IsChecked == true) || (zoomOutPB != null && zoomOutPB.IsChecked == true))
            {
                // Zoom mode is turned off first. Unchecking the zoom buttons then runs
                // ZoomPB_Unchecked, which re-checks the pointer once neither zoom button is on.
                DisableZoomMode();
                zoomInPB.IsChecked = false;
                zoomOutPB.IsChecked = false;
            }
            // Note: do NOT uncheck pointerPB here; leave pointer state as-is
        }

        private void Cursor2Toggle_Checked(object sender, RoutedEventArgs e)
        {
            // Same for cursor2
            if ((zoomInPB != null && zoomInPB.IsChecked == true) || (zoomOutPB != null && zoomOutPB.IsChecked == true))
            {
                // Same sequence as Cursor1Toggle_Checked: zoom off, then the zoom buttons are
                // cleared and the pointer comes back through ZoomPB_Unchecked.
                DisableZoomMode();
                zoomInPB.IsChecked = false;
                zoomOutPB.IsChecked = false;
            }
            // Keep pointerPB untouched
        }

        /// <summary>
        /// Ensure tool exclusivity: when no zoom tool remains active, the pointer is re-checked.
        /// </summary>
        private void ZoomPB_Unchecked(object sender, RoutedEventArgs e)
        {
            // If neither zoom is active, restore pointer as selected tool
            bool zoomInChecked = zoomInPB?.IsChecked == true;
            bool zoomOutChecked = zoomOutPB?.IsChecked == true;

            // Runs for the pointer and both zoom buttons being unchecked; it only acts once
            // neither zoom button remains checked.
            if (!zoomInChecked && !zoomOutChecked)
            {
                // Ensure pointer becomes the active tool
                if (pointerPB?.IsChecked != true)
                {
                    // Re-checking the pointer raises PointerPB_Checked, which resets the viewer's
                    // mouse mode and cursor and clears the zoom flag.
                    pointerPB.IsChecked = true;
                }
                else
                {
                    // just make sure mouse usage is default
                    var cv = GetChartViewer();
                    if (cv != null)
                        cv.MouseUsage = ChartDirector.WinChartMouseUsage.Default;
                }
            }
        }

        #endregion


        #region Fonctionnalité Trend


        /// <summary>
        /// Gestionnaire SÉCURISÉ pour le chargement de la ScrollBar
        /// </summary>
        private void ScrollBar_Loaded(object sender, RoutedEventArgs e)
        {
            // Links the scrollbar to the chart when the scrollbar itself loads, using its own
            // DataContext or the nearest ancestor's. This also covers templates where the
            // scrollbar loads after the viewer. Other chart types are left unlinked.
            if (!(sender is ScrollBar scrollBar))
                return;

            try
            {
                // RÉCUPÉRER LE DATACONTEXT
                object dataContext = scrollBar.DataContext ?? FindDataContext(scrollBar);

                // CONFIGURER SELON LE TYPE
                if (dataContext is TimeHistoryChartViewModel timeHistoryVm)
                {
                    // The first matching type wins, and TimeHistory is tested before TimeChart.
                    timeHistoryVm.ConfigureScrollbar(scrollBar);
                    DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ Scrollbar connectée via Loaded pour: {timeHistoryVm.Title}");
                }
                else if (dataContext is TimeChartViewModel timeVm)
                {
                    timeVm.ConfigureScrollbar(scrollBar);
                    DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ Scrollbar connectée via Loaded pour: {timeVm.Title}");
                }
                else if (dataContext is TrendChartViewModel trendVm)
                {
                    trendVm.ConfigureScrollbar(scrollBar);
                    DebugHelper.Log(DebugLevel.Warning, "ChartWindowView", 
                        $"✅ Scrollbar connectée via Loaded pour TREND: {trendVm.Title}");
                }
            }
            catch (System.Exception ex)
            {
                DebugHelper.LogException("ChartWindowView", ex, "Erreur ScrollBar_Loaded");
            }
        }

        /// <summary>
        /// Gestionnaire pour cycler l'axe d'un canal trendé (badge Y1→Y2→Y3→Y4)
        /// </summary>
        private void YAxisBadge_Click(object sender, MouseButtonEventArgs e)
        {
            // Cycles the legend item's axis y1 → y2 → y3 → y4 → y1. A null axis is treated as y1,
            // so it moves to y2; any unrecognised value resets to y1.
            if (!(sender is System.Windows.Controls.Border border))
                return;

            if (!(border.Tag is DataAcquisition.ViewModels.Charts.LegendItemViewModel legendItem))
                return;

            // Cycle: Y1 → Y2 → Y3 → Y4 → Y1
            string currentAxis = legendItem.YAxis ?? "y1";
            // Example: "y3" becomes "y4". Matching is case-sensitive, so "Y3" falls to the default
            // and becomes "y1".
            string nextAxis = currentAxis switch
            {
                "y1" => "y2",
                "y2" => "y3",
                "y3" => "y4",
                "y4" => "y1",
                _ => "y1"
            };
            legendItem.YAxis = nextAxis;

            // Déclencher le recalcul si c'est un TimeChart
            if (DataContext is TimeChartViewModel timeVm)
            {
                // Only TimeChart view models are told to recompute after the change; for other
                // charts, only the legend item's property changes.
                timeVm.OnChannelAxisChanged(legendItem.ChannelName, nextAxis);
            }

            // Mettre l'événement en handled pour ne pas propager au parent
            e.Handled = true;
        }
        #endregion


        #region Gestion AutoUpdateFeatures

        private void SetContentUpdates()
        {
            try
            {
                var contentCanvas = ContentCanvas;
                if (contentCanvas == null)
                    return;

                // Ne rien faire d'autre - le ChartDirector gère automatiquement
            }
            catch
            {
                // Pas de gestion d'erreur nécessaire, c'est juste pour l'optimisation
            }
        }
        /// <summary>
        /// Nettoie les ressources et se désinscrit du service de layout
        /// </summary>
        public void Cleanup()
        {
            // Unregisters from the layout service; called by code outside this control in addition
            // to the Unloaded path.
            UnregisterWindowFromLayoutTracking();
            DebugHelper.Log(DebugLevel.Info, "ChartWindowView", $"✅ ChartWindowView nettoyé: {_currentViewModel?.Title}");
        }

        /// <summary>
        /// Gestion du redimensionnement - met à jour les dimensions dans le ViewModel
        /// </summary>
        protected override void OnRenderSizeChanged(System.Windows.SizeChangedInfo sizeInfo)
        {
            // Stores every non-zero rendered size in the view model, so sizes set by restore,
            // maximize and layout passes all persist, not only user resizes.
            base.OnRenderSizeChanged(sizeInfo);

            // Mettre à jour les dimensions dans le ViewModel
            if (_currentViewModel != null)
            {
                // A zero width or height, as seen while collapsed or before the first layout, is
                // not saved, so the last real size is kept.
                if (sizeInfo.NewSize.Width > 0 && sizeInfo.NewSize.Height > 0)
                {
                    _currentViewModel.Width = sizeInfo.NewSize.Width;
                    _currentViewModel.Height = sizeInfo.NewSize.Height;
                }
            }
        }

        /// <summary>
        /// Version générique pour trouver un parent d'un type donné
        /// </summary>
        private T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Starts at the parent, so the element itself is never returned; returns null when the
            // top of the visual tree is reached without a match.
            DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(child);

            while (parent != null)
            {
                if (parent is T result)
                    return result;

                parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
            }

            return null;
        }

        /// <summary>
        /// Trouve le Grid parent (méthode de recherche directe)
        /// </summary>
        private Grid FindParentGrid(DependencyObject child)
        {
            // Walks up at most 20 parents, never testing the starting element, and returns the
            // first Grid with exactly three columns.
            var current = child;
            int depth = 0;
            int maxDepth = 20;

            while (current != null && depth < maxDepth)
            {
                current = VisualTreeHelper.GetParent(current);

                // A grid with two or four columns is skipped even if it is the nearest one, so the
                // search continues further up.
                if (current is Grid grid && grid.ColumnDefinitions.Count == 3)
                {
                    return grid;
                }

                depth++;
            }

            return null;
        }

        /// <summary>
        /// Trouve le premier enfant d'un type donné dans l'arbre visuel
        /// </summary>
        private T FindChildByType<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T result)
                    return result;

                var descendant = FindChildByType<T>(child);
                if (descendant != null)
                    return descendant;
            }

            return null;
        }


        /// <summary>
        /// Walks up to ten ancestors of the viewer and, in each Grid, scans only its direct
        /// children for a horizontal ScrollBar. If none is found, it searches this control's whole
        /// visual tree for a ScrollBar named hScrollBar1, which can also return null.
        /// </summary>
        private ScrollBar FindScrollBarInTemplate(System.Windows.DependencyObject container)
        {
            // ✅ VA JUSQU'AU GRID DU TEMPLATE
            var current = VisualTreeHelper.GetParent(container);
            int maxDepth = 10;
            int depth = 0;

            while (current != null && depth < maxDepth)
            {
                // Grids at every level are checked, so the nearest grid holding a horizontal
                // scrollbar wins.
                if (current is Grid grid)
                {
                    // CHERCHER LE HORIZONTAL SCROLLBAR DANS LE GRID
                    foreach (var child in grid.Children)
                    {
                        if (child is ScrollBar scrollBar && scrollBar.Orientation == Orientation.Horizontal)
                        {
                            return scrollBar;
                        }
                    }
                }
                current = VisualTreeHelper.GetParent(current);
                depth++;
            }

            // ✅ FALLBACK: CHERCHER DIRECTEMENT DANS L'ARBRE VISUEL
            return this.FindChildByName<ScrollBar>(this, "hScrollBar1");
        }
        /// <summary>One column per function of the trend table, as its view model lists them.</summary>
        private void TrendDataGrid_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Runs only for a trend table DataContext and only while the grid has at most one
            // column, so a repeated Loaded event does not add a second set of columns.
            if (sender is not DataGrid grid || DataContext is not TrendTableViewModel table || grid.Columns.Count > 1)
                return;
            foreach (var function in table.FunctionColumns)
            {
                // Each function becomes a text column bound to the matching display property of a
                // channel row. Any function name not listed binds to Phase2XDisplay.
                grid.Columns.Add(new DataGridTextColumn
                {
                    Header = function.DisplayName,
                    Binding = new System.Windows.Data.Binding(function.FunctionName switch
                    {
                        ApplicationConstants.FunctionTypes.MEAN => nameof(TrendTableViewModel.ChannelRow.MeanDisplay),
                        ApplicationConstants.FunctionTypes.RMS => nameof(TrendTableViewModel.ChannelRow.RmsDisplay),
                        ApplicationConstants.FunctionTypes.PEAK_TO_PEAK => nameof(TrendTableViewModel.ChannelRow.PeakToPeakDisplay),
                        ApplicationConstants.FunctionTypes.MIN => nameof(TrendTableViewModel.ChannelRow.MinDisplay),
                        ApplicationConstants.FunctionTypes.MAX => nameof(TrendTableViewModel.ChannelRow.MaxDisplay),
                        ApplicationConstants.FunctionTypes.AMPLITUDE_1X => nameof(TrendTableViewModel.ChannelRow.Amplitude1XDisplay),
                        ApplicationConstants.FunctionTypes.PHASE_1X => nameof(TrendTableViewModel.ChannelRow.Phase1XDisplay),
                        ApplicationConstants.FunctionTypes.AMPLITUDE_2X => nameof(TrendTableViewModel.ChannelRow.Amplitude2XDisplay),
                        _ => nameof(TrendTableViewModel.ChannelRow.Phase2XDisplay),
                    }),
                });
            }
        }

        /// <summary>
        /// Accepts one character at a time: a digit, a period or a comma. Setting Handled to true
        /// drops any other character before the text box sees it.
        /// </summary>
        private void ViewportInput_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // AUTORISER CHIFFRES, POINT ET VIRGULE
            var regex = new System.Text.RegularExpressions.Regex("^[0-9.,]$");
            // A composition of more than one character fails the single-character pattern and is
            // dropped.
            e.Handled = !regex.IsMatch(e.Text);
        }

        /// <summary>
        /// For time charts, Enter runs the apply-viewport command and Escape runs the cancel
        /// command, each only when it can execute. The key is marked handled either way; other keys
        /// are left alone.
        /// </summary>
        private void ViewportInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (DataContext is TimeChartViewModel vm || 
                (DataContext is DataAcquisition.ViewModels.Charts.Base.BaseChartViewModel bcvm && 
                 bcvm is TimeChartViewModel))
            {
                if (DataContext is TimeChartViewModel timeVm)
                {
                    // Handling Enter and Escape stops them from reaching any default button or
                    // window handler.
                    if (e.Key == System.Windows.Input.Key.Return)
                    {
                        if (timeVm.ApplyViewportCommand?.CanExecute(null) == true)
                        {
                            timeVm.ApplyViewportCommand.Execute(null);
                        }
                        e.Handled = true;
                    }
                    else if (e.Key == System.Windows.Input.Key.Escape)
                    {
                        if (timeVm.CancelViewportCommand?.CanExecute(null) == true)
                        {
                            timeVm.CancelViewportCommand.Execute(null);
                        }
                        e.Handled = true;
                    }
                }
            }
        }
        /// <summary>
        /// Depth-first search like FindVisualChild, but a match must have both the type and the
        /// exact Name; the root passed in is never tested itself.
        /// </summary>
        private T FindChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);

                if (child is T result && result.Name == name)
                    return result;

                var descendant = FindChildByName<T>(child, name);
                if (descendant != null)
                    return descendant;
            }

            return null;
        }

        #endregion

    }
}
