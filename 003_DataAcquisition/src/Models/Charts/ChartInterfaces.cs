using System;
using System.Collections.Generic;
using DataAcquisition.ViewModels.Charts;

namespace DataAcquisition.Models.Charts;

// ============================================================================
// ⭐ CHART PLUGIN INTERFACES - Architecture plugin chart system
// ============================================================================

public interface ILegendProvider
{
    /// <summary>
    /// A read-only view; change the items through the Add, Remove and Set methods.
    /// </summary>
    IReadOnlyList<LegendItemViewModel> LegendItems { get; }
    void AddLegendItem(LegendItemViewModel item);
    /// <summary>
    /// Items are keyed by channel name, so these calls expect unique names.
    /// </summary>
    void RemoveLegendItem(string channelName);
    void SetLegendItemVisibility(string channelName, bool isVisible);
    /// <summary>
    /// Updates only the value; the display changes after RefreshLegend.
    /// </summary>
    void UpdateLegendItemValue(string channelName, double value);
    void RefreshLegend();
}

/// <summary>
/// Backs a chart's info panel with legend items, two cursors and custom rows.
/// </summary>
public interface IChartInfoProvider
{
    ChartInfoPanelConfig InfoPanelConfig { get; }
    IReadOnlyList<LegendItemViewModel> LegendItems { get; }
    CursorInfo Cursor1 { get; }
    CursorInfo Cursor2 { get; }
    IReadOnlyList<CustomInfoItem> CustomInfoItems { get; }

    void RefreshInfoPanel();
    /// <summary>
    /// cursorId selects Cursor1 or Cursor2; xPosition is in chart X units.
    /// </summary>
    void UpdateCursorPosition(int cursorId, double xPosition);
    /// <summary>
    /// Returns each channel's value where it crosses the given cursor, keyed by channel name.
    /// </summary>
    Dictionary<string, double> CalculateIntersections(int cursorId);
}

public interface ICustomInfoProvider
{
    string CustomInfoTitle { get; }
    IReadOnlyList<CustomInfoItem> GetCustomInfo();
    /// <summary>
    /// Rows are keyed by their label.
    /// </summary>
    void UpdateCustomInfoValue(string label, double value);
}

public interface ICursorSupport
{
    /// <summary>
    /// Callers should check this before using the cursor methods.
    /// </summary>
    bool SupportsCursors { get; }
    int CursorCount { get; }
    void ToggleCursor(int cursorId);
    void MoveCursor(int cursorId, double xPosition);
    /// <summary>
    /// Raised after a cursor moves, whether by ToggleCursor, MoveCursor or user input.
    /// </summary>
    event EventHandler<CursorMovedEventArgs>? CursorMoved;
}

// ============================================================================
// ⭐ TOOLBAR ROLE ENUM - Abstract toolbar items by function, not name
// ============================================================================

/// <summary>
/// Toolbar item roles - abstract chart toolbar items by function.
/// Used for: external integration, keyboard shortcuts, automated toolbar management.
/// </summary>
public enum ToolbarRole
{
    // Window management
    Settings,       // Settings/paramètres window
    /// <summary>
    /// Roles identify items by function, so renaming an item does not break the bindings that use
    /// it.
    /// </summary>
    Maximize,       // Maximize/restore window
    Close,          // Close window

    // Position/Size (always at right)
    ResizeGrip,     // Resize handle

    // Common section (left side)
    Pointer,        // Mouse pointer/cursor tool
    /// <summary>
    /// Switches cursor lines on or off, unlike Pointer, which selects the mouse tool.
    /// </summary>
    Cursors,        // Cursor lines activation
    Zoom,           // Zoom tool
    Export,         // Export/snapshot
    PauseResume,    // Play/Pause data display

    // Chart-specific
    TimeAxis,       // Time axis toggle (TimeChart, TrendChart)
    Digits,         // Digits display popup
    Statistics,     // Statistics window (StatRenderer)
    Filters,        // Filter settings (FFT)
    Measurements,   // Measurements settings (Time)
    Axes,           // Axis settings
    OrbitRotation,  // Orbit rotation cycles
    FFTMarkers,     // FFT frequency markers toggle
    TrendFunctions, // Trend functions dropdown
    /// <summary>
    /// The comments give the charts each role applies to.
    /// </summary>
    VirtualChannels, // Virtual channel settings (BalanceAngle, etc.)

    // Extensibility
    Custom1,        // Reserved for custom item 1
    /// <summary>
    /// Keep these at the end so the values of the earlier members stay the same.
    /// </summary>
    Custom2,        // Reserved for custom item 2
    Custom3         // Reserved for custom item 3
}
