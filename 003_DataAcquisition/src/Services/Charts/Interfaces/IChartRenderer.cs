using System;
using System.Windows.Controls.Primitives;
using System.Windows;
using DataAcquisition.Services.Charts.Models;

namespace DataAcquisition.Services.Charts.Interfaces;

/// <summary>
/// Défini les types de rendu supportés par l'application
/// </summary>
public enum ChartRenderType
{
    /// <summary>
    /// Rendu de courbes time
    /// </summary>
    Time,

    /// <summary>
    /// Graph de courbes time avec historique temporel
    /// </summary>
    TimeHistory,

    /// <summary>
    /// Graph de courbes trend
    /// </summary>
    Trend,

    /// <summary>
    /// Rendu de diagramme FFT (Fast Fourier Transform)
    /// </summary>
    FFT,

    /// <summary>
    /// Rendu de diagramme orbital (XY)
    /// </summary>
    Orbit,

    /// <summary>
    /// Rendu de power meter (kW, ω, cos φ)
    /// </summary>
    PowerMeter,

    /// <summary>
    /// Rendu de graphique 3D waterfall
    /// </summary>
    Waterfall,

    /// <summary>
    /// Rendu de diagramme de Bode
    /// </summary>
    Bode,

    /// <summary>
    /// Rendu de diagramme de Nyquist
    /// </summary>
    Nyquist
}

/// <summary>
/// Bibliothèques supportées pour le rendu des charts
/// </summary>
public enum ChartProvider
{
    /// <summary>
    /// ChartDirector (Advanced Software Engineering) - Utilisé actuellement
    /// </summary>
    ChartDirector,

    /// <summary>
    /// OxyPlot - Bibliothèque open source moderne
    /// </summary>
    OxyPlot,

    /// <summary>
    /// LiveCharts2 - Graphiques temps réel modernes
    /// </summary>
    LiveCharts,

    /// <summary>
    /// ScottPlot - Bibliothèque scientifique haute performance
    /// </summary>
    ScottPlot
}

/// <summary>
/// Interface pour le rendu de graphiques de manière uniforme
/// Abstrait l'utilisation d'une bibliothèque spécifique (ChartDirector, OxyPlot, etc.)
/// </summary>
public interface IChartRenderer : IDisposable
{
    /// <summary>
    /// Type de rendu géré par ce renderer
    /// </summary>
    ChartRenderType RenderType { get; }

    /// <summary>
    /// Indique si le renderer a été correctement initialisé
    /// </summary>
    bool IsInitialized { get; }

    /// <summary>
    /// Initialise le renderer avec un conteneur WPF
    /// </summary>
    /// <param name="container">Conteneur WPF pour afficher le graphique</param>
    void Initialize(FrameworkElement container);

    /// <summary>
    /// Efface le graphique actuel
    /// </summary>
    void Clear();

    /// <summary>
    /// Redimensionne le graphique
    /// </summary>
    /// <param name="width">Nouvelle largeur</param>
    /// <param name="height">Nouvelle hauteur</param>
    void Resize(int width, int height);

    /// <summary>
    /// Exporte le graphique au format spécifié
    /// </summary>
    /// <param name="filePath">Chemin du fichier de sortie</param>
    /// <param name="format">Format d'export (ex: "png", "jpg", "svg")</param>
    /// <returns>True si l'export a réussi</returns>
    bool Export(string filePath, string format = "png");

    // Événements d'interaction avec les graphiques
    event EventHandler<ChartMouseEventArgs>? MouseMoved;
    /// <summary>
    /// Raised on a click; a double-click raises MouseDoubleClicked.
    /// </summary>
    event EventHandler<ChartMouseEventArgs>? MouseClicked;
    /// <summary>
    /// Axis double-clicks on FFT charts raise separate events.
    /// </summary>
    event EventHandler<ChartMouseEventArgs>? MouseDoubleClicked;
}

/// <summary>
/// Interface spécialisée pour les charts FFT
/// </summary>
public interface IFFTRenderer : IChartRenderer
{
    /// <summary>
    /// Effectue le rendu d'un FFT avec les données fournies
    /// </summary>
    /// <param name="request">Requête de rendu FFT</param>
    /// <returns>Résultat du rendu</returns>
    RenderResult Render(FFTRenderRequest request);

    /// <summary>
    /// Configure la plage de fréquences visible
    /// </summary>
    /// <param name="startFreq">Fréquence de début</param>
    /// <param name="endFreq">Fréquence de fin</param>
    void SetViewport(double startFreq, double endFreq);

    /// <summary>
    /// Configure l'échelle d'amplitude (linéaire ou dB)
    /// </summary>
    /// <param name="useDB">True pour utiliser l'échelle dB</param>
    void SetUseDBScale(bool useDB);

    /// <summary>
    /// Configure l'épaisseur de ligne pour un canal spécifique
    /// </summary>
    /// <param name="channelName">Nom du canal</param>
    /// <param name="width">Épaisseur de ligne (1-10)</param>
    void SetLineWidth(string channelName, int width);

    /// <summary>
    /// Événements pour l'axe X (Frequency)
    /// </summary>
    event EventHandler<AxisDoubleClickEventArgs>? XAxisDoubleClicked;

    /// <summary>
    /// Événements pour l'axe Y (Amplitude)
    /// </summary>
    event EventHandler<AxisDoubleClickEventArgs>? YAxisDoubleClicked;
}

/// <summary>
/// Interface spécialisée pour les diagrammes orbitaux
/// </summary>
public interface IOrbitRenderer : IChartRenderer
{
    /// <summary>
    /// Effectue le rendu d'un diagramme orbital
    /// </summary>
    /// <param name="request">Requête de rendu orbital</param>
    /// <returns>Résultat du rendu</returns>
    RenderResult Render(OrbitRenderRequest request);

    /// <summary>
    /// Met à jour les données X et Y
    /// </summary>
    void UpdateData(double[] xData, double[] yData);

    /// <summary>
    /// Ajoute des points aux données existantes
    /// </summary>
    void AppendData(double[] xValues, double[] yValues);

    /// <summary>
    /// Affiche ou masque le cercle de référence (équilibrage)
    /// </summary>
    void SetReferenceCircleVisible(bool visible, double radius = 0);

    /// <summary>
    /// Affiche ou masque les points de départ
    /// </summary>
    void SetStartPointVisible(bool visible);

    /// <summary>
    /// Affiche ou masque le point courant
    /// </summary>
    void SetCurrentPointVisible(bool visible);

    /// <summary>
    /// Configure l'affichage des rotations
    /// </summary>
    void SetRotationsCount(int count);

    /// <summary>
    /// Configure l'épaisseur de ligne (1-5px)
    /// </summary>
    void SetLineWidth(int width);

    /// <summary>
    /// Configure limites manuelles axes X/Y
    /// </summary>
    void SetAxisLimits(double xMin, double xMax, double yMin, double yMax);

    /// <summary>
    /// Active ou désactive l'auto-ajustement des limites
    /// </summary>
    void SetAutoScale(bool enabled);

    /// <summary>
    /// Active ou désactive le ratio 1:1 XY
    /// </summary>
    void SetKeepAspectRatio(bool keepRatio);

    /// <summary>
    /// Retourne les statistiques (min, max, RMS)
    /// </summary>
    OrbitStatistics GetStatistics();
}

/// <summary>
/// Interface spécialisée pour les graphiques temporels de mesures
/// </summary>
public interface ITimeChartRenderer : IChartRenderer
{
    /// <summary>
    /// Effectue le rendu d'un graphique temporel
    /// </summary>
    /// <param name="request">Requête de rendu temporel</param>
    /// <returns>Résultat du rendu</returns>
    RenderResult Render(TimeRenderRequest request);

    /// <summary>
    /// Définit l'identifiant du chart (pour le système de sélection simple)
    /// </summary>
    void SetChartId(string chartId);

    /// <summary>
    /// Ajoute ou met à jour les données d'un canal spécifique
    /// </summary>
    /// <param name="channelName">Nom du canal</param>
    /// <param name="timestamps">Timestamps des échantillons (secondes depuis start)</param>
    /// <param name="values">Valeurs des échantillons</param>
    void UpdateChannelData(string channelName, double[] timestamps, double[] values);

    /// <summary>
    /// Ajoute des données en temps réel à un canal (streaming mode)
    /// </summary>
    void AppendChannelData(string channelName, double[] timestamps, double[] values);

    /// <summary>
    /// Supprime un canal du graphique
    /// </summary>
    void RemoveChannel(string channelName);

    /// <summary>
    /// Vide tous les canaux
    /// </summary>
    void ClearAllChannels();

    /// <summary>
    /// Définit la plage de temps affichée (en secondes)
    /// </summary>
    void SetTimeRange(double startTime, double endTime);

    /// <summary>
    /// Active/désactive l'auto-défilement pour le temps réel
    /// </summary>
    /// <param name="enabled">True pour activer l'auto-défilement</param>
    /// <param name="windowSeconds">Largeur de la fenêtre d'affichage en secondes</param>
    void SetAutoScroll(bool enabled, double windowSeconds = 5.0);

    /// <summary>
    /// Définit les limites de l'axe Y
    /// </summary>
    /// <param name="min">Valeur minimale</param>
    /// <param name="max">Valeur maximale</param>
    /// <param name="autoScale">True pour auto-scaling, False pour fixe</param>
    void SetYAxisLimits(double min, double max, bool autoScale = true);

    /// <summary>
    /// Obtient les informations sur la vue actuelle
    /// </summary>
    TimeViewportInfo GetViewportInfo();

    /// <summary>
    /// Positionne la vue à un moment spécifique
    /// </summary>
    void SetViewportPosition(double startTime);

    /// <summary>
    /// Active le mode scroll continu depuis le début des données
    /// </summary>
    /// <param name="enabled">True pour activer</param>
    /// <param name="maxHistorySeconds">Durée max d'historique (60 s par défaut)</param>
    void SetTimeHistoryMode(bool enabled, double maxHistorySeconds = 60.0);

    /// <summary>
    /// Configure le ScrollBar WPF pour contrôler la navigation temporelle
    /// </summary>
    /// <param name="scrollbar">ScrollBar WPF à contrôler</param>
    void ConfigureScrollbar(ScrollBar scrollbar);

    /// <summary>
    /// Émis à chaque redessin du chart (mise à jour curseurs).
    /// Data non-null seulement quand ≥1 curseur est actif.
    /// </summary>
    event EventHandler<global::DataAcquisition.Services.Charts.ChartDirector.CursorDeltaData?> CursorDeltasChanged;
}

/// <summary>
/// Interface spécialisée pour les graphiques de tendances
/// Supporte plusieurs canaux et statistiques par canal (Max, Min, Avg, RMS, PP)
/// </summary>
public interface ITrendChartRenderer : IChartRenderer
{
    /// <summary>
    /// Effectue le rendu d'un graphique de tendances
    /// </summary>
    /// <param name="request">Requête de rendu tendance</param>
    /// <returns>Résultat du rendu</returns>
    RenderResult Render(TrendRenderRequest request);

    /// <summary>
    /// Définit l'identifiant du chart (pour le système de sélection simple)
    /// </summary>
    void SetChartId(string chartId);

    /// <summary>
    /// Ajoute ou met à jour les données d'un canal spécifique pour une statistique
    /// </summary>
    void UpdateSeriesData(string channelName, string statisticType, double[] timestamps, double[] values);

    /// <summary>
    /// Ajoute des données en temps réel à une série (streaming mode)
    /// </summary>
    void AppendSeriesData(string channelName, string statisticType, double[] timestamps, double[] values);

    /// <summary>
    /// Supprime un canal entier (toutes ses statistiques)
    /// </summary>
    void RemoveChannel(string channelName);

    /// <summary>
    /// Supprime une série spécifique (canal + statistique)
    /// </summary>
    void RemoveSeries(string channelName, string statisticType);

    /// <summary>
    /// Vide toutes les données
    /// </summary>
    void ClearAllData();

    /// <summary>
    /// Définit la plage de temps affichée (en secondes)
    /// </summary>
    void SetTimeRange(double startTime, double endTime);

    /// <summary>
    /// Active/désactive l'auto-défilement pour le temps réel
    /// </summary>
    /// <param name="enabled">True pour activer l'auto-défilement</param>
    /// <param name="viewportSeconds">Largeur de la fenêtre d'affichage en secondes</param>
    void SetAutoScroll(bool enabled, double viewportSeconds = 300.0);

    /// <summary>
    /// Active le mode historique pour conserver toutes les données
    /// </summary>
    /// <param name="maxHistorySeconds">Durée max d'historique (1h par défaut)</param>
    void SetHistoryMode(double maxHistorySeconds = 3600.0);

    /// <summary>
    /// Définit les limites de l'axe Y (canal 1)
    /// </summary>
    void SetYAxisLimits(double min, double max, bool autoScale = true);

    /// <summary>
    /// Définit les limites de l'axe Y2 (canal 2)
    /// </summary>
    void SetY2AxisLimits(double min, double max, bool autoScale = true);

    /// <summary>
    /// Obtient les informations sur la vue actuelle
    /// </summary>
    TrendViewportInfo GetViewportInfo();

    /// <summary>
    /// Positionne la vue à un moment spécifique
    /// </summary>
    void SetViewportPosition(double startTime);

    /// <summary>
    /// Configure le ScrollBar WPF pour contrôler la navigation temporelle
    /// </summary>
    /// <param name="scrollbar">ScrollBar WPF à contrôler</param>
    void ConfigureScrollbar(ScrollBar scrollbar);

    /// <summary>
    /// Définit la visibilité d'une statistique (Max, Min, Avg, RMS, PP)
    /// </summary>
    void SetStatisticVisible(string statisticType, bool visible);

    /// <summary>
    /// Définit la visibilité d'un canal
    /// </summary>
    void SetChannelVisible(string channelName, bool visible);

    /// <summary>
    /// Définit sur quel axe Y (Y1 ou Y2) un canal doit être affiché
    /// </summary>
    void SetChannelYAxis(string channelName, string yAxis);

    /// <summary>
    /// Émis quand les curseurs sont actifs.
    /// </summary>
    event EventHandler<TrendCursorDeltaData>? CursorDeltasChanged;
}
