using DataAcquisition.Models;

namespace DataAcquisition.Processing;

/// <summary>
/// Traitement appliqué à un signal
/// </summary>
public interface ISignalProcessor
{
    /// <summary>
    /// Nom du traitement
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Applique le traitement au signal fourni
    /// </summary>
    SignalData Process(SignalData input);
}

/// <summary>
/// Traitement conservant un état entre deux appels
/// </summary>
public interface IStatefulProcessor
{
    /// <summary>
    /// Réinitialise l'état interne
    /// </summary>
    void Reset();
}
