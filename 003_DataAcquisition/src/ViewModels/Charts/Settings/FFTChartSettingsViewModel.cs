/*
 * Holds the settings for an FFT spectrum chart: FFT parameters, trigger mode, magnitude/phase and
 * amplitude modes, zoom, spectrum color, and a single selected channel. Enum-valued settings are
 * also exposed as boolean properties so radio-style controls can bind to each value. On a real
 * change, almost every setter clamps its input, raises OnSettingsChanged (which here also
 * refreshes CanApplySettings and TriggerChannelError) and pushes the full parameter set to a
 * parent FFTChartViewModel; channel and integration changes go through UpdateSelectedChannels
 * instead. CreateLocalSettings flattens the state into TypeSpecificSettings. LoadFromChartSettings
 * reads it back from raw values or JsonElement, mostly writing fields directly, then raises all
 * notifications once and schedules a later re-application of the channel selection.
 */
using DataAcquisition.Constants;
using DataAcquisition.Helpers;
using DataAcquisition.Models;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts.Base;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DataAcquisition.ViewModels.Charts.Settings;

public class FFTChartSettingsViewModel : BaseChartSettingsViewModel
{
    #region FFT Parameters

    /// <summary>
    /// Field defaults apply until LoadFromChartSettings or the UI overwrites them; the default
    /// window name is one of the WindowTypes entries.
    /// </summary>
    private int _fftSize = 2048;
    private string _selectedWindow = "Hanning";
    private double _overlap = 0.5;
    private int _averages = 5;
    private bool _useDBScale = false;
    private double _maxFrequency = 1000.0;

    /// <summary>
    /// Names offered to the window selector; SelectedWindow accepts any string, so this list only
    /// drives what the UI shows.
    /// </summary>
    public IReadOnlyList<string> WindowTypes { get; } = new List<string>
    {
        "Hanning", "Hamming", "Blackman", "Triangular",
        "Exact Blackman", "Blackman-Harris", "Kaiser-Bessel", "Flat Top"
    };

    /// <summary>
    /// These strings are the exact values matched by the SelectedYAxis and SelectedYAmplitude
    /// setters, so renaming one changes which mode it selects.
    /// </summary>
    public IReadOnlyList<string> YAxisOptions { get; } = new List<string> { "Linear", "Log", "dB" };
    public IReadOnlyList<string> YAmplitudeOptions { get; } = new List<string> { "RMS", "Peak", "Peak-Peak" };

    public int FftSize
    {
        get => _fftSize;
        set
        {
            // When SetProperty reports no change, no event is raised and the parent is not
            // notified, so re-selecting the same size costs nothing.
            if (SetProperty(ref _fftSize, value))
            {
                OnSettingsChanged();
                NotifyParentOfParameterChange();
            }
        }
    }

    public string SelectedWindow
    {
        get => _selectedWindow;
        set
        {
            if (SetProperty(ref _selectedWindow, value))
            {
                OnSettingsChanged();
                NotifyParentOfParameterChange();
            }
        }
    }

    public double Overlap
    {
        get => _overlap;
        set
        {
            // Clamps to [0, 0.95] before comparing: 1.2 is stored as 0.95 and -0.1 as 0, so an
            // out-of-range entry that clamps to the current value causes no notification.
            value = Math.Max(0.0, Math.Min(value, 0.95));
            if (SetProperty(ref _overlap, value))
            {
                OnSettingsChanged();
                NotifyParentOfParameterChange();
            }
        }
    }

    public int Averages
    {
        get => _averages;
        set
        {
            // Clamped to at least 1, so 0 or a negative entry becomes 1 averaging block.
            if (SetProperty(ref _averages, Math.Max(1, value)))
            {
                OnSettingsChanged();
                NotifyParentOfParameterChange();
            }
        }
    }

    public bool UseDBScale 
    { 
        get => _useDBScale; 
        set 
        { 
            if (SetProperty(ref _useDBScale, value)) 
            { 
                OnSettingsChanged(); 
                NotifyParentOfParameterChange(); 
            } 
        } 
    }
    
    public double MaxFrequency
    {
        get => _maxFrequency;
        set
        {
            // Floor of 10.0: entering 0 or a negative value stores 10.
            if (SetProperty(ref _maxFrequency, Math.Max(10.0, value)))
            {
                OnSettingsChanged();
                NotifyParentOfParameterChange();
            }
        }
    }

    #endregion

    #region Trigger Modes

    /// <summary>
    /// Each member is stored by name in TriggerMode; renaming a member makes older saved names fail
    /// Enum.TryParse on load, which then keeps the current mode.
    /// </summary>
    public enum TriggerModeType { FreeRun, SynchronizedAverage, KeyphaserTrigger, SynchronizedZeroCrossing }
    private TriggerModeType _triggerMode = TriggerModeType.FreeRun;

    public TriggerModeType TriggerMode
    {
        get => _triggerMode;
        // Besides the mode itself, every dependent boolean, the channel requirement and the error
        // text are re-raised, because a switch to or from KeyphaserTrigger or SynchronizedAverage
        // changes whether a trigger channel is needed.
        set { if (SetProperty(ref _triggerMode, value)) { OnPropertyChanged(nameof(IsFreeRun)); OnPropertyChanged(nameof(IsSynchronizedAverage)); OnPropertyChanged(nameof(IsKeyphaserTrigger)); OnPropertyChanged(nameof(IsSynchronizedZeroCrossing)); OnPropertyChanged(nameof(IsTriggerChannelRequired)); OnPropertyChanged(nameof(TriggerChannelError)); OnSettingsChanged(); NotifyParentOfParameterChange(); } }
    }
    /// <summary>
    /// The IsX setters act only on true, so a radio button being unchecked (set to false) leaves
    /// the mode alone; the newly checked one sets it.
    /// </summary>
    public bool IsFreeRun { get => TriggerMode == TriggerModeType.FreeRun; set { if (value) TriggerMode = TriggerModeType.FreeRun; } }
    public bool IsSynchronizedAverage { get => TriggerMode == TriggerModeType.SynchronizedAverage; set { if (value) TriggerMode = TriggerModeType.SynchronizedAverage; } }
    public bool IsKeyphaserTrigger { get => TriggerMode == TriggerModeType.KeyphaserTrigger; set { if (value) TriggerMode = TriggerModeType.KeyphaserTrigger; } }
    public bool IsSynchronizedZeroCrossing { get => TriggerMode == TriggerModeType.SynchronizedZeroCrossing; set { if (value) TriggerMode = TriggerModeType.SynchronizedZeroCrossing; } }

    /// <summary>
    /// Only KeyphaserTrigger and SynchronizedAverage need a trigger channel; FreeRun and
    /// SynchronizedZeroCrossing do not.
    /// </summary>
    public bool IsTriggerChannelRequired => TriggerMode == TriggerModeType.KeyphaserTrigger || TriggerMode == TriggerModeType.SynchronizedAverage;

    private double _zeroCrossingValue = 1.0;
    public double ZeroCrossingValue
    {
        get => _zeroCrossingValue;
        set
        {
            // Floor of 0.1 applies only through this setter; LoadFromChartSettings writes the
            // field directly, so a loaded value is not clamped.
            if (SetProperty(ref _zeroCrossingValue, Math.Max(0.1, value)))
            {
                OnSettingsChanged();
                NotifyParentOfParameterChange();
            }
        }
    }

    private string _selectedTriggerChannel;
    public string SelectedTriggerChannel
    {
        get => _selectedTriggerChannel;
        set
        {
            if (SetProperty(ref _selectedTriggerChannel, value))
            {
                // The error text depends on this channel, so it is re-raised here in addition to
                // the refresh in OnSettingsChanged.
                OnPropertyChanged(nameof(TriggerChannelError));
                OnSettingsChanged();
                NotifyParentOfParameterChange();
            }
        }
    }

    /// <summary>
    /// Empty rather than null when valid, so a bound text element simply shows nothing; example:
    /// KeyphaserTrigger with no channel yields the message, FreeRun with no channel yields empty.
    /// </summary>
    public string TriggerChannelError
        => IsTriggerChannelRequired && string.IsNullOrEmpty(SelectedTriggerChannel)
            ? "A Trigger Channel must be selected for this mode."
            : string.Empty;

    /// <summary>
    /// Same condition as TriggerChannelError, inverted: true whenever the mode needs no channel or
    /// one is selected.
    /// </summary>
    public bool CanApplySettings => !IsTriggerChannelRequired || !string.IsNullOrEmpty(SelectedTriggerChannel);

    #endregion

    #region Charting Options

    public enum DiagramType { Magnitude, Phase }
    private DiagramType _diagramMode = DiagramType.Magnitude;
    
    public DiagramType DiagramMode
    {
        get => _diagramMode;
        // Raises both diagram booleans so whichever radio button was checked is unchecked in the
        // view.
        set { if (SetProperty(ref _diagramMode, value)) { OnPropertyChanged(nameof(IsMagnitudeDiagram)); OnPropertyChanged(nameof(IsPhaseDiagram)); OnSettingsChanged(); NotifyParentOfParameterChange(); } }
    }
    public bool IsMagnitudeDiagram { get => DiagramMode == DiagramType.Magnitude; set { if (value) DiagramMode = DiagramType.Magnitude; } }
    public bool IsPhaseDiagram { get => DiagramMode == DiagramType.Phase; set { if (value) DiagramMode = DiagramType.Phase; } }

    public enum AmplitudeType { Rms, Peak, PeakToPeak }
    private AmplitudeType _amplitudeMode = AmplitudeType.Rms;

    public AmplitudeType AmplitudeMode
    {
        get => _amplitudeMode;
        // AmplitudeMode is also driven from SelectedYAmplitude; this setter, not that one, sends
        // the parent notification.
        set { if (SetProperty(ref _amplitudeMode, value)) { OnPropertyChanged(nameof(IsRms)); OnPropertyChanged(nameof(IsPeak)); OnPropertyChanged(nameof(IsPeakToPeak)); OnSettingsChanged(); NotifyParentOfParameterChange(); } }
    }
    public bool IsRms { get => AmplitudeMode == AmplitudeType.Rms; set { if (value) AmplitudeMode = AmplitudeType.Rms; } }
    public bool IsPeak { get => AmplitudeMode == AmplitudeType.Peak; set { if (value) AmplitudeMode = AmplitudeType.Peak; } }
    public bool IsPeakToPeak { get => AmplitudeMode == AmplitudeType.PeakToPeak; set { if (value) AmplitudeMode = AmplitudeType.PeakToPeak; } }
    /// <summary>
    /// IsLinear and IsLogDb are views over UseDBScale; as with the other radio booleans, only a
    /// true value writes.
    /// </summary>
    public bool IsLinear { get => !UseDBScale; set { if (value) UseDBScale = false; } }
    public bool IsLogDb { get => UseDBScale; set { if (value) UseDBScale = true; } }
    
    /// <summary>
    /// Each preset's number matches the upper frequency in its label, and Full carries 0.
    /// </summary>
    public ObservableCollection<ViewportPreset> FrequencyPresets { get; } = new()
    {
        new ViewportPreset { Label = "Full", ValueSeconds = 0 },
        new ViewportPreset { Label = "0-100 Hz", ValueSeconds = 100 },
        new ViewportPreset { Label = "0-200 Hz", ValueSeconds = 200 },
        new ViewportPreset { Label = "0-500 Hz", ValueSeconds = 500 },
        new ViewportPreset { Label = "0-1 kHz", ValueSeconds = 1000 },
        new ViewportPreset { Label = "0-2 kHz", ValueSeconds = 2000 },
        new ViewportPreset { Label = "0-5 kHz", ValueSeconds = 5000 },
        new ViewportPreset { Label = "0-10 kHz", ValueSeconds = 10000 }
    };

    private bool _isZoomActive = false;
    private double _zoomMin = 0.0;
    private double _zoomMax = 0.0;

    /// <summary>
    /// Zoom bounds are stored as given, with no check that ZoomMin is below ZoomMax.
    /// </summary>
    public bool IsZoomActive { get => _isZoomActive; set { if (SetProperty(ref _isZoomActive, value)) { OnSettingsChanged(); NotifyParentOfParameterChange(); } } }
    public double ZoomMin { get => _zoomMin; set { if (SetProperty(ref _zoomMin, value)) { OnSettingsChanged(); NotifyParentOfParameterChange(); } } }
    public double ZoomMax { get => _zoomMax; set { if (SetProperty(ref _zoomMax, value)) { OnSettingsChanged(); NotifyParentOfParameterChange(); } } }

    private Color _spectrumColor = Colors.Blue;
    public Color SpectrumColor
    {
        get => _spectrumColor;
        // ResetAllColorSelections re-raises every swatch boolean so that only the matching swatch,
        // or none for a color outside the palette, reads as selected.
        set { if (SetProperty(ref _spectrumColor, value)) { OnPropertyChanged(nameof(SpectrumColorBrush)); ResetAllColorSelections(); OnSettingsChanged(); NotifyParentOfParameterChange(); } }
    }
    /// <summary>
    /// Builds a new frozen brush on each read; freezing makes it immutable so WPF can share it
    /// without change tracking.
    /// </summary>
    public SolidColorBrush SpectrumColorBrush { get { var b = new SolidColorBrush(_spectrumColor); b.Freeze(); return b; } }
    /// <summary>
    /// Each swatch compares by RGB only (see ColorsAreEqual), so a color loaded with a different
    /// alpha still marks its swatch as selected.
    /// </summary>
    public bool IsSpectrumColorBlue { get => ColorsAreEqual(_spectrumColor, "#0064C8"); set { if (value) SetSpectrumColor("#0064C8"); } }
    public bool IsSpectrumColorLightBlue { get => ColorsAreEqual(_spectrumColor, "#1976D2"); set { if (value) SetSpectrumColor("#1976D2"); } }
    public bool IsSpectrumColorCyan { get => ColorsAreEqual(_spectrumColor, "#00ACC1"); set { if (value) SetSpectrumColor("#00ACC1"); } }
    public bool IsSpectrumColorGreen { get => ColorsAreEqual(_spectrumColor, "#2E7D32"); set { if (value) SetSpectrumColor("#2E7D32"); } }
    public bool IsSpectrumColorLime { get => ColorsAreEqual(_spectrumColor, "#7CB342"); set { if (value) SetSpectrumColor("#7CB342"); } }
    public bool IsSpectrumColorTeal { get => ColorsAreEqual(_spectrumColor, "#009688"); set { if (value) SetSpectrumColor("#009688"); } }
    public bool IsSpectrumColorRed { get => ColorsAreEqual(_spectrumColor, "#E53935"); set { if (value) SetSpectrumColor("#E53935"); } }
    public bool IsSpectrumColorOrange { get => ColorsAreEqual(_spectrumColor, "#FB8C00"); set { if (value) SetSpectrumColor("#FB8C00"); } }
    public bool IsSpectrumColorYellow { get => ColorsAreEqual(_spectrumColor, "#FDD835"); set { if (value) SetSpectrumColor("#FDD835"); } }
    public bool IsSpectrumColorPurple { get => ColorsAreEqual(_spectrumColor, "#8E24AA"); set { if (value) SetSpectrumColor("#8E24AA"); } }
    public bool IsSpectrumColorPink { get => ColorsAreEqual(_spectrumColor, "#D81B60"); set { if (value) SetSpectrumColor("#D81B60"); } }
    public bool IsSpectrumColorGray { get => ColorsAreEqual(_spectrumColor, "#455A64"); set { if (value) SetSpectrumColor("#455A64"); } }
    public bool IsSpectrumColorBlack { get => ColorsAreEqual(_spectrumColor, "#212121"); set { if (value) SetSpectrumColor("#212121"); } }

    #endregion

    #region Channel selection & Display — Business logic (View Binding Contract)
    /// <summary>
    /// Sélection du canal principal (FFT).
    /// Déclenche NotifyParentOfChannelsChange pour transmettre le canal au graphique parent.
    /// </summary>
    private string _selectedChannel;
    /// <summary>
    /// A channel change goes to the parent as a channel list, not as FFT parameters.
    /// </summary>
    public string SelectedChannel
    {
        get => _selectedChannel;
        set { if (SetProperty(ref _selectedChannel, value)) { OnSettingsChanged(); NotifyParentOfChannelsChange(); } }
    }

    private string _selectedYAxis = "Linear";
    /// <summary>Unité/échelle Y. Synchronise UseDBScale (linéaire vs dB).</summary>
    public string SelectedYAxis
    {
        // Holds the raw string as chosen; it is also saved and used as the YAxis value in the
        // channel configuration.
        get => _selectedYAxis;
        set
        {
            if (!SetProperty(ref _selectedYAxis, value)) return;
            // "dB" and "Log" both map to the dB scale; "Linear" or any other string maps to
            // linear.
            bool wantDB = value == "dB" || value == "Log";
            if (_useDBScale != wantDB)
            {
                // The backing field is written directly so the UseDBScale setter does not send a
                // second parent notification; the three change events keep its bindings in step.
                _useDBScale = wantDB;
                OnPropertyChanged(nameof(UseDBScale));
                OnPropertyChanged(nameof(IsLinear));
                OnPropertyChanged(nameof(IsLogDb));
            }
            // Runs whenever the string changed, even when the dB flag did not (for example "dB" to
            // "Log").
            OnSettingsChanged();
            NotifyParentOfParameterChange();
        }
    }

    private string _selectedYAmplitude = "RMS";
    public string SelectedYAmplitude
    {
        get => _selectedYAmplitude;
        set
        {
            if (SetProperty(ref _selectedYAmplitude, value))
            {
                // "Peak" maps to Peak, "Peak-Peak" to PeakToPeak, anything else to Rms. The parent
                // is notified only by the AmplitudeMode setter, so a string that maps to the
                // current mode just raises OnSettingsChanged.
                AmplitudeMode = value == "Peak" ? AmplitudeType.Peak
                              : value == "Peak-Peak" ? AmplitudeType.PeakToPeak
                              : AmplitudeType.Rms;
                OnSettingsChanged();
            }
        }
    }

    /// <summary>
    /// The list comes from application constants and is shared, not copied per instance.
    /// </summary>
    public IReadOnlyList<string> IntegrationTypes => ApplicationConstants.IntegrationTypes.AllTypes;

    private string _selectedIntegrationType = string.Empty;
    public string SelectedIntegrationType
    {
        get => _selectedIntegrationType;
        // The integration type goes out with the channel notification rather than the parameter
        // one.
        set { if (SetProperty(ref _selectedIntegrationType, value)) { OnSettingsChanged(); NotifyParentOfChannelsChange(); } }
    }
    #endregion

    /// <summary>
    /// Without a parent the chart type is FFT; with one, the parent's ChartType is converted by its
    /// integer value into this ChartType enum before reaching the base constructor.
    /// </summary>
    public FFTChartSettingsViewModel(
        IUnifiedCacheService unifiedCache,
        IChannelCacheService channelCacheService,
        IChartSettingsCacheService chartSettingsCache,
        IProjectManagerService projectManagerService,
        IPauseManagerService pauseManagerService,
        ITaskCacheService taskCacheService,
        BaseChartViewModel? parentChart = null)
        : base(parentChart != null ? (ChartType)(int)parentChart.ChartType : ChartType.FFT, unifiedCache, channelCacheService, chartSettingsCache, projectManagerService, taskCacheService, pauseManagerService, parentChart)
    {
        // Overrides the base column header text for this settings panel.
        IntegrationColumnHeader = "FFT Settings";
    }

    // FFT hides the function type column of the base.
    public override bool ShowFunctionTypeColumn => false;

    /// <summary>
    /// Only an FFTChartViewModel parent receives updates; with no parent or another parent type,
    /// changes stay in this view model. Every call sends the complete parameter snapshot, not just
    /// the property that changed.
    /// </summary>
    private void NotifyParentOfParameterChange()
    {
        if (ParentChart is FFTChartViewModel fftParent)
            fftParent.UpdateFFTParameters(FftSize, SelectedWindow, Overlap, Averages, UseDBScale, MaxFrequency,
                TriggerMode, DiagramMode, AmplitudeMode, IsZoomActive, ZoomMin, ZoomMax, SpectrumColor, SelectedTriggerChannel, ZeroCrossingValue);
    }

    private void NotifyParentOfChannelsChange()
    {
        if (ParentChart is not FFTChartViewModel fftParent) return;
        // An empty selection or the literal "None" clears the parent's channels by sending an
        // empty list.
        if (string.IsNullOrEmpty(SelectedChannel) || SelectedChannel == "None")
        {
            fftParent.UpdateSelectedChannels(new List<FFTChannelConfig>());
            return;
        }
        // FFT uses one channel, so the list always has one entry built from the current channel,
        // spectrum color and Y-axis string, with filtering off.
        var configs = new List<FFTChannelConfig>
        {
            new FFTChannelConfig { ChannelName = SelectedChannel, Color = SpectrumColor, YAxis = _selectedYAxis ?? "y1", IsFiltered = false }
        };
        fftParent.UpdateSelectedChannels(configs);
    }
    /// <summary>
    /// The base handling runs first, then the two validation properties are re-raised, so any
    /// setting change also refreshes the apply button state and the trigger error text.
    /// </summary>
    protected override void OnSettingsChanged()
    {
        base.OnSettingsChanged();
        OnPropertyChanged(nameof(CanApplySettings));
        OnPropertyChanged(nameof(TriggerChannelError));
    }

    /// <summary>
    /// Override: re-applies the FFT single-channel selection. If the previously selected
    /// channel is missing from the available channels, it is added before being re-selected.
    /// </summary>
    protected override void OnAvailableChannelsUpdated()
    {
        // Log explicite des canaux reçus (séparé pour visibilité)
        DebugHelper.Log(DebugLevel.Error, "FFTChartSettingsViewModel", "OnAvailableChannelsUpdated appelé:", nameof(OnAvailableChannelsUpdated));
        // The received channel list and current selection are logged before any re-selection.
        DebugHelper.Log(DebugLevel.Error, "FFTChartSettingsViewModel", $"   _selectedChannel = '{_selectedChannel}'", nameof(OnAvailableChannelsUpdated));
        DebugHelper.Log(DebugLevel.Error, "FFTChartSettingsViewModel", $"   AvailableChannels.Count = {AvailableChannels.Count}", nameof(OnAvailableChannelsUpdated));
        foreach (var ch in AvailableChannels)
        {
            DebugHelper.Log(DebugLevel.Error, "FFTChartSettingsViewModel", $"   → '{ch}'", nameof(OnAvailableChannelsUpdated));
        }

        // With nothing selected there is nothing to restore, so only the logging runs.
        if (string.IsNullOrEmpty(_selectedChannel))
            return;

        var previousSelection = _selectedChannel;
        if (!AvailableChannels.Contains(previousSelection))
        {
            // A saved channel not yet in the list is appended so the selector still has an item
            // matching the restored value.
            AvailableChannels.Add(previousSelection);
        }
        // The field is cleared and restored with a change event each time, so bound selectors
        // re-read the value even though it ends up the same; going through the field skips
        // OnSettingsChanged and the parent channel notification.
        _selectedChannel = null;
        OnPropertyChanged(nameof(SelectedChannel));
        _selectedChannel = previousSelection;
        OnPropertyChanged(nameof(SelectedChannel));
        DebugHelper.Log(DebugLevel.Error, "FFTChartSettingsViewModel", $"   → Après réapplication: SelectedChannel = '{SelectedChannel}'", nameof(OnAvailableChannelsUpdated));
    }

    /// <summary>
    /// Public method to re-apply channel selection (called after settings load to ensure
    /// the previously selected channel is restored once available channels are confirmed).
    /// </summary>
    public void ReapplyChannelSelection()
    {
        // Public entry point for the same re-selection, used by the dispatcher callback queued at
        // the end of LoadFromChartSettings.
        OnAvailableChannelsUpdated();
    }

    public override ChartSettings CreateLocalSettings()
    {
        // The base settings are built first and the FFT keys are layered onto the same object; the
        // dictionary is created if the base left it null.
        var s = base.CreateLocalSettings();
        s.TypeSpecificSettings ??= new Dictionary<string, object>();
        
        s.TypeSpecificSettings["FftSize"] = FftSize;
        s.TypeSpecificSettings["WindowType"] = SelectedWindow ?? string.Empty;
        s.TypeSpecificSettings["Overlap"] = Overlap;
        s.TypeSpecificSettings["Averages"] = Averages;
        s.TypeSpecificSettings["UseDBScale"] = UseDBScale;
        s.TypeSpecificSettings["MaxFrequency"] = MaxFrequency;
        // Enums are saved by name, and LoadFromChartSettings parses them back with Enum.TryParse.
        s.TypeSpecificSettings["TriggerMode"] = TriggerMode.ToString();
        s.TypeSpecificSettings["DiagramMode"] = DiagramMode.ToString();
        s.TypeSpecificSettings["AmplitudeMode"] = AmplitudeMode.ToString();
        s.TypeSpecificSettings["IsZoomActive"] = IsZoomActive;
        s.TypeSpecificSettings["ZoomMin"] = ZoomMin;
        s.TypeSpecificSettings["ZoomMax"] = ZoomMax;
        // Saved as #AARRGGBB with two hex digits per channel; for example A=255, R=16, G=32, B=48
        // gives "#FF102030", which ColorConverter reads back on load.
        s.TypeSpecificSettings["SpectrumColor"] = $"#{SpectrumColor.A:X2}{SpectrumColor.R:X2}{SpectrumColor.G:X2}{SpectrumColor.B:X2}";
        s.TypeSpecificSettings["SelectedTriggerChannel"] = SelectedTriggerChannel ?? string.Empty;
        s.TypeSpecificSettings["ZeroCrossingValue"] = ZeroCrossingValue;
        s.TypeSpecificSettings["SelectedChannel"] = SelectedChannel ?? string.Empty;
        // Null strings fall back to the same defaults the fields start with, so the dictionary
        // never holds null for these keys.
        s.TypeSpecificSettings["SelectedYAxis"] = SelectedYAxis ?? "Linear";
        s.TypeSpecificSettings["SelectedYAmplitude"] = SelectedYAmplitude ?? "RMS";
        s.TypeSpecificSettings["SelectedIntegrationType"] = SelectedIntegrationType ?? string.Empty;
        
        return s;
    }

    public override void LoadFromChartSettings(ChartSettings settings)
    {
        // Base settings load first; a null settings object or dictionary stops after that, and the
        // dispatcher callback is then not queued either.
        base.LoadFromChartSettings(settings);
        if (settings?.TypeSpecificSettings == null) return;
        try
        {
            // These four go through their setters so clamping applies and each fires its own
            // notifications; a missing or unreadable Overlap becomes 0 and MaxFrequency becomes 0,
            // which is clamped to 10.
            if (settings.TypeSpecificSettings.TryGetValue("FftSize", out var fftSize)) FftSize = ToInt(fftSize, FftSize);
            // Most other keys write backing fields directly, so no per-property events or parent
            // updates fire during load; an empty window name keeps the current one.
            if (settings.TypeSpecificSettings.TryGetValue("WindowType", out var wt) && wt is string wtStr && !string.IsNullOrEmpty(wtStr)) _selectedWindow = wtStr;
            if (settings.TypeSpecificSettings.TryGetValue("Overlap", out var ov)) Overlap = ToDouble(ov, 0.0);
            if (settings.TypeSpecificSettings.TryGetValue("Averages", out var av)) Averages = ToInt(av, Averages);
            if (settings.TypeSpecificSettings.TryGetValue("UseDBScale", out var uds)) _useDBScale = ToBool(uds);
            if (settings.TypeSpecificSettings.TryGetValue("MaxFrequency", out var mf)) MaxFrequency = ToDouble(mf, 0.0);
            
            // A missing key, a non-string value or an unknown name leaves the current mode
            // unchanged.
            if (settings.TypeSpecificSettings.TryGetValue("TriggerMode", out var tm) && tm is string tmStr && Enum.TryParse<TriggerModeType>(tmStr, out var tmVal)) _triggerMode = tmVal;
            if (settings.TypeSpecificSettings.TryGetValue("DiagramMode", out var dm) && dm is string dmStr && Enum.TryParse<DiagramType>(dmStr, out var dmVal)) _diagramMode = dmVal;
            if (settings.TypeSpecificSettings.TryGetValue("AmplitudeMode", out var am) && am is string amStr && Enum.TryParse<AmplitudeType>(amStr, out var amVal)) _amplitudeMode = amVal;
            
            if (settings.TypeSpecificSettings.TryGetValue("IsZoomActive", out var iz)) _isZoomActive = ToBool(iz);
            if (settings.TypeSpecificSettings.TryGetValue("ZoomMin", out var zmi)) _zoomMin = ToDouble(zmi, 0.0);
            if (settings.TypeSpecificSettings.TryGetValue("ZoomMax", out var zma)) _zoomMax = ToDouble(zma, 0.0);
            
            // An unparsable color string is swallowed and the current color kept.
            if (settings.TypeSpecificSettings.TryGetValue("SpectrumColor", out var sc) && sc is string scStr) { try { _spectrumColor = (Color)ColorConverter.ConvertFromString(scStr); } catch { } }
            if (settings.TypeSpecificSettings.TryGetValue("SelectedTriggerChannel", out var stc) && stc is string stcStr) _selectedTriggerChannel = stcStr;
            // Written straight to the field, so a loaded value below 0.1 is not raised to the
            // setter's floor.
            if (settings.TypeSpecificSettings.TryGetValue("ZeroCrossingValue", out var zcv)) _zeroCrossingValue = ToDouble(zcv, 1.0);
            // An empty saved channel keeps the current selection rather than clearing it.
            if (settings.TypeSpecificSettings.TryGetValue("SelectedChannel", out var sCh) && sCh is string sCh2 && !string.IsNullOrEmpty(sCh2)) _selectedChannel = sCh2;
            if (settings.TypeSpecificSettings.TryGetValue("SelectedYAxis", out var syA) && syA is string syA2 && !string.IsNullOrEmpty(syA2)) _selectedYAxis = syA2;
            if (settings.TypeSpecificSettings.TryGetValue("SelectedYAmplitude", out var syAm) && syAm is string syAm2 && !string.IsNullOrEmpty(syAm2)) _selectedYAmplitude = syAm2;
            if (settings.TypeSpecificSettings.TryGetValue("SelectedIntegrationType", out var siT) && siT is string siT2) _selectedIntegrationType = siT2;
            // Sync AmplitudeMode from the loaded string value when no AmplitudeMode was stored
            if (!settings.TypeSpecificSettings.ContainsKey("AmplitudeMode"))
                _amplitudeMode = _selectedYAmplitude == "Peak" ? AmplitudeType.Peak
                               : _selectedYAmplitude == "Peak-Peak" ? AmplitudeType.PeakToPeak
                               : AmplitudeType.Rms;
            
            // The fields above changed silently, so change events are raised here for each of
            // them, including the derived radio booleans, so bindings re-read the loaded values.
            OnPropertyChanged(nameof(SelectedWindow));
            OnPropertyChanged(nameof(UseDBScale));
            OnPropertyChanged(nameof(TriggerMode)); OnPropertyChanged(nameof(IsFreeRun)); OnPropertyChanged(nameof(IsSynchronizedAverage)); OnPropertyChanged(nameof(IsKeyphaserTrigger)); OnPropertyChanged(nameof(IsSynchronizedZeroCrossing));
            OnPropertyChanged(nameof(DiagramMode)); OnPropertyChanged(nameof(IsMagnitudeDiagram)); OnPropertyChanged(nameof(IsPhaseDiagram));
            OnPropertyChanged(nameof(AmplitudeMode)); OnPropertyChanged(nameof(IsRms)); OnPropertyChanged(nameof(IsPeak)); OnPropertyChanged(nameof(IsPeakToPeak));
            OnPropertyChanged(nameof(IsZoomActive)); OnPropertyChanged(nameof(ZoomMin)); OnPropertyChanged(nameof(ZoomMax));
            OnPropertyChanged(nameof(SpectrumColor)); OnPropertyChanged(nameof(SpectrumColorBrush)); OnPropertyChanged(nameof(SelectedTriggerChannel)); OnPropertyChanged(nameof(ZeroCrossingValue));
            OnPropertyChanged(nameof(SelectedChannel));
            OnPropertyChanged(nameof(SelectedYAxis));
            OnPropertyChanged(nameof(SelectedYAmplitude));
            OnPropertyChanged(nameof(SelectedIntegrationType));
            
            // Swatch booleans are refreshed once, then the parent receives one complete parameter
            // snapshot reflecting all loaded values.
            ResetAllColorSelections();
            NotifyParentOfParameterChange();
        }
        catch (Exception ex)
        {
            // Any exception while reading is logged and not rethrown; fields set before the
            // failure keep their new values, and the deferred channel re-application is still
            // queued.
            DebugHelper.LogException(nameof(FFTChartSettingsViewModel), ex, nameof(LoadFromChartSettings));
        }

        // Schedule a second application at the Loaded dispatch priority
        // so the channel selection is restored once AvailableChannels has been populated.
        Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Loaded, new Action(() => ReapplyChannelSelection()));
    }

    /// <summary>
    /// An unparsable hex string is ignored and the color stays as it was; otherwise the
    /// SpectrumColor setter handles all notifications.
    /// </summary>
    private void SetSpectrumColor(string hex)
    {
        try { SpectrumColor = (Color)ColorConverter.ConvertFromString(hex); } catch { }
    }

    /// <summary>
    /// Raises every swatch boolean so that each recomputes against the current color.
    /// </summary>
    private void ResetAllColorSelections()
    {
        OnPropertyChanged(nameof(IsSpectrumColorBlue)); OnPropertyChanged(nameof(IsSpectrumColorLightBlue)); OnPropertyChanged(nameof(IsSpectrumColorCyan));
        OnPropertyChanged(nameof(IsSpectrumColorGreen)); OnPropertyChanged(nameof(IsSpectrumColorLime)); OnPropertyChanged(nameof(IsSpectrumColorTeal));
        OnPropertyChanged(nameof(IsSpectrumColorRed)); OnPropertyChanged(nameof(IsSpectrumColorOrange)); OnPropertyChanged(nameof(IsSpectrumColorYellow));
        OnPropertyChanged(nameof(IsSpectrumColorPurple)); OnPropertyChanged(nameof(IsSpectrumColorPink));
        OnPropertyChanged(nameof(IsSpectrumColorGray)); OnPropertyChanged(nameof(IsSpectrumColorBlack));
    }

    /// <summary>
    /// Alpha is ignored, and a string that fails to parse compares as not equal.
    /// </summary>
    private bool ColorsAreEqual(Color c, string hex)
    {
        try { var t = (Color)ColorConverter.ConvertFromString(hex); return c.R == t.R && c.G == t.G && c.B == t.B; } catch { return false; }
    }

    /// <summary>
    /// Only a bool or a JSON true counts as true; a string such as "true" or a JSON false gives
    /// false.
    /// </summary>
    private static bool ToBool(object? o) => o switch { bool b => b, JsonElement je => je.ValueKind == JsonValueKind.True, _ => false };
    /// <summary>
    /// Accepts a double, an int, or a JSON number; any other type, a long included, returns the
    /// default.
    /// </summary>
    private static double ToDouble(object? o, double def = 0) => o switch { double d => d, int i => i, JsonElement je when je.TryGetDouble(out var v) => v, _ => def };
    /// <summary>
    /// JsonElement must fit Int32 exactly; a fractional JSON number such as 2048.5 fails
    /// TryGetInt32 and the default is returned.
    /// </summary>
    private static int ToInt(object? o, int def = 0) => o switch { int i => i, JsonElement je when je.TryGetInt32(out var v) => v, _ => def };
}
