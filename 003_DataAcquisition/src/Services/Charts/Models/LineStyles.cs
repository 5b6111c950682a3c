namespace DataAcquisition.Services.Charts.Models;

/// <summary>
/// Modes de style de ligne supportés par le rendu de chart
/// </summary>
public enum LineStyle
{
    /// <summary>
    /// Ligne continue
    /// </summary>
    Solid,

    /// <summary>
    /// Ligne en pointillés
    /// </summary>
    Dashed,

    /// <summary>
    /// Ligne en pointillés serrés
    /// </summary>
    Dotted,

    /// <summary>
    /// Ligne alternant trait-point
    /// </summary>
    DotDash,

    /// <summary>
    /// Ligne alternant long-court
    /// </summary>
    AltDash
}

/// <summary>
/// Modes de style de ligne supportés par le rendu du trend chart
/// </summary>
public enum TrendLineStyle
{
    /// <summary>
    /// Ligne continue
    /// </summary>
    Solid,

    /// <summary>
    /// Ligne en pointillés
    /// </summary>
    Dashed,

    /// <summary>
    /// Ligne en pointillés serrés
    /// </summary>
    Dotted,

    /// <summary>
    /// Ligne alternant trait-point
    /// </summary>
    DotDash,

    /// <summary>
    /// Ligne alternant long-court
    /// </summary>
    AltDash
}
