namespace DataAcquisition.Services.DataAcquisition;

/// <summary>
/// Interface pour les services de calcul de statistiques en temps réel
/// </summary>
public interface IChannelBufferProvider
{
    /// <summary>
    /// Démarre le service de calcul de statistiques en background
    /// </summary>
    void StartStatisticsService();

    /// <summary>
    /// Arrête le service de calcul de statistiques
    /// </summary>
    void StopStatisticsService();
}
