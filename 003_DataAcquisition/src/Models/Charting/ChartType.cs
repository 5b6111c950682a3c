namespace DataAcquisition.Models.Charting;

/// <summary>
/// Types de charts supportés par l'application
/// </summary>
public enum ChartType
{
    /// <summary>
    /// Chart temporel standard (Time vs Value)
    /// </summary>
    Time,

    /// <summary>
    /// Chart FFT (fréquence vs amplitude)
    /// </summary>
    FFT,

    /// <summary>
    /// Chart orbital (X vs Y)
    /// </summary>
    Orbit,

    /// <summary>
    /// Chart de tendance temporelle
    /// </summary>
    Trend,

    /// <summary>
    /// Chart temporel avec historique glissant (ChartDirector ScrollBarContainer)
    /// </summary>
    TimeHistory,

    /// <summary>
    /// Tableau de statistiques (grille temps réel)
    /// </summary>
    TrendTable,

    /// <summary>
    /// Chart d'analyse de déséquilibre de rotor
    /// </summary>
    RunnerUnbalance,

    /// <summary>
    /// Chart de formes d'onde TIF
    /// </summary>
    TIFWaveform,

    /// <summary>
    /// Chart de mesure de puissance (kW, cos phi, FP%)
    /// </summary>
    PowerMeter,

    Unknown
}
