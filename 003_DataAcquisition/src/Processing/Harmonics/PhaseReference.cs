namespace DataAcquisition.Processing.Harmonics;

/// <summary>
/// Référence utilisée pour le calcul de phase des harmoniques
/// </summary>
public enum PhaseReference
{
    /// <summary>
    /// Selects the reference for harmonic phase: a keyphasor signal, an absolute reference, or
    /// another channel.
    /// </summary>
    Keyphasor,
    Absolute,
    CrossChannel
}
