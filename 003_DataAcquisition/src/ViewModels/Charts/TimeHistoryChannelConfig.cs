/*
 * Plain per-channel display settings: a color, a visibility flag starting true, and a YAxis string
 * starting as "y1".
 */
using System;
using System.Windows.Media;

namespace DataAcquisition.ViewModels.Charts;

public class TimeHistoryChannelConfig
{
    /// <summary>
    /// Each new instance gets a fresh GUID string, so configs with the same ChannelName still
    /// differ by ItemId.
    /// </summary>
    public string ItemId { get; set; } = Guid.NewGuid().ToString();
    public string? ChannelName { get; set; }
    public Color Color { get; set; }
    public bool IsVisible { get; set; } = true;
    public string YAxis { get; set; } = "y1";
}
