using System;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Events;

namespace DataAcquisition.Services.Recording
{
    /// <summary>
    /// Type d'enregistrement TDMS
    /// </summary>
    public enum RecordingType
    {
        /// <summary>
        /// Periodic mode rolls over to a new numbered file at each period end, as reported by
        /// RemainingTime.
        /// </summary>
        Periodic,    // Fichier avec suffixe _1, _2, _3 qui change automatiquement
        /// <summary>
        /// Continuous mode keeps writing to one file with the fixed _1 suffix, so RemainingTime is
        /// null.
        /// </summary>
        Continuous   // Fichier continu avec suffixe _1 fixe
    }

    /// <summary>
    /// Service d'enregistrement TDMS avec support périodique et continu
    /// </summary>
    public interface IRecordingService : IDisposable
    {
        // ==================== ÉTAT ====================

        /// <summary>
        /// Indique si un enregistrement est en cours
        /// </summary>
        bool IsRecording { get; }

        /// <summary>
        /// Indique si l'enregistrement continu est actif
        /// </summary>
        bool IsContinuousRecording { get; }

        /// <summary>
        /// Temps écoulé depuis le début de l'enregistrement
        /// </summary>
        TimeSpan ElapsedTime { get; }

        /// <summary>
        /// Temps restant pour l'enregistrement périodique (null pour continu)
        /// </summary>
        TimeSpan? RemainingTime { get; }

        /// <summary>
        /// Nombre total d'échantillons enregistrés
        /// </summary>
        long SamplesRecorded { get; }

        // ==================== CHEMINS ====================

        /// <summary>
        /// Chemin du fichier périodique actuel
        /// </summary>
        string CurrentPeriodicFilePath { get; }

        /// <summary>
        /// Chemin du fichier continu actuel
        /// </summary>
        string CurrentContinuousFilePath { get; }

        // ==================== ÉVÉNEMENTS ====================

        /// <summary>
        /// Événement déclenché lorsqu'un enregistrement démarre
        /// </summary>
        event EventHandler<RecordingEventArgs> RecordingStarted;

        /// <summary>
        /// Événement déclenché lorsqu'un enregistrement s'arrête
        /// </summary>
        event EventHandler<RecordingEventArgs> RecordingStopped;

        /// <summary>
        /// Événement déclenché à chaque tick du timer (toutes les ~100ms)
        /// </summary>
        event EventHandler<RecordingTimerEventArgs> TimerTick;

        /// <summary>
        /// Événement déclenché en cas d'erreur pendant l'enregistrement
        /// </summary>
        event EventHandler<RecordingErrorEventArgs> RecordingError;

        // ==================== MÉTHODES DE DÉMARRAGE ====================

        /// <summary>
        /// Démarre un enregistrement périodique avec changement automatique de fichier
        /// Format: base_path_period1.tdms, base_path_period2.tdms, etc.
        /// </summary>
        /// <param name="config">Configuration de l'enregistrement</param>
        /// <exception cref="ArgumentNullException">Si la configuration est invalide</exception>
        /// <exception cref="InvalidOperationException">Si un enregistrement est déjà en cours</exception>
        Task StartPeriodicRecordingAsync(RecordingConfig config);

        /// <summary>
        /// Démarre un enregistrement périodique avec changement automatique de fichier
        /// Format: base_path_period1.tdms, base_path_period2.tdms, etc.
        /// </summary>
        /// <param name="config">Configuration de l'enregistrement</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        /// <exception cref="ArgumentNullException">Si la configuration est invalide</exception>
        /// <exception cref="InvalidOperationException">Si un enregistrement est déjà en cours</exception>
        Task StartPeriodicRecordingAsync(RecordingConfig config, CancellationToken cancellationToken);

        /// <summary>
        /// Arrête l'enregistrement périodique en cours
        /// </summary>
        /// <exception cref="InvalidOperationException">Si aucun enregistrement périodique n'est en cours</exception>
        Task StopPeriodicRecordingAsync();

        /// <summary>
        /// Arrête l'enregistrement périodique en cours
        /// </summary>
        /// <param name="cancellationToken">Token d'annulation</param>
        /// <exception cref="InvalidOperationException">Si aucun enregistrement périodique n'est en cours</exception>
        Task StopPeriodicRecordingAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Démarre un enregistrement continu avec un seul fichier fixe
        /// Format: base_path_1.tdms (pas de suffixe période)
        /// </summary>
        /// <param name="config">Configuration de l'enregistrement</param>
        /// <exception cref="ArgumentNullException">Si la configuration est invalide</exception>
        /// <exception cref="InvalidOperationException">Si un enregistrement est déjà en cours</exception>
        Task StartContinuousRecordingAsync(RecordingConfig config);

        /// <summary>
        /// Démarre un enregistrement continu avec un seul fichier fixe
        /// Format: base_path_1.tdms (pas de suffixe période)
        /// </summary>
        /// <param name="config">Configuration de l'enregistrement</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        /// <exception cref="ArgumentNullException">Si la configuration est invalide</exception>
        /// <exception cref="InvalidOperationException">Si un enregistrement est déjà en cours</exception>
        Task StartContinuousRecordingAsync(RecordingConfig config, CancellationToken cancellationToken);

        /// <summary>
        /// Arrête l'enregistrement continu en cours
        /// </summary>
        /// <exception cref="InvalidOperationException">Si aucun enregistrement continu n'est en cours</exception>
        Task StopContinuousRecordingAsync();

        /// <summary>
        /// Arrête l'enregistrement continu en cours
        /// </summary>
        /// <param name="cancellationToken">Token d'annulation</param>
        /// <exception cref="InvalidOperationException">Si aucun enregistrement continu n'est en cours</exception>
        Task StopContinuousRecordingAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Arrête tous les enregistrements (périodique et continu)
        /// </summary>
        Task StopAllRecordingsAsync();

        /// <summary>
        /// Arrête tous les enregistrements (périodique et continu)
        /// </summary>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task StopAllRecordingsAsync(CancellationToken cancellationToken);
    }
}
