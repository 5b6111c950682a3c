namespace DataAcquisition.Constants;

/// <summary>
/// Constantes liées à la performance et au monitoring de l'application
/// </summary>
public static class PerformanceConstants
{
    #region Chart Performance
    /// <summary>Nombre maximum de graphiques actifs simultanément</summary>
    public const int MAX_CONCURRENT_CHARTS = 50;

    /// <summary>FPS cible pour le rendu des graphiques</summary>
    public const int RENDER_FPS = 60;

    /// <summary>Intervalle de rendu en millisecondes (1000 / RENDER_FPS)</summary>
    public const int RENDER_INTERVAL_MS = 1000 / RENDER_FPS;

    /// <summary>Taille du buffer de données par signal pour l'affichage</summary>
    public const int DATA_BUFFER_SIZE = 1000;

    /// <summary>Nombre maximum de points à traiter par frame de rendu</summary>
    public const int MAX_SAMPLES_PER_FRAME = 100;
    #endregion

    #region Memory & Thread Management
    /// <summary>Nombre minimum de threads worker du ThreadPool</summary>
    public const int THREADPOOL_MIN_WORKERS = 10;

    /// <summary>Nombre minimum de threads I/O du ThreadPool</summary>
    public const int THREADPOOL_MIN_IO = 10;
    #endregion
}
