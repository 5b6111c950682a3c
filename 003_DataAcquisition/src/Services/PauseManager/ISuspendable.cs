namespace DataAcquisition.Services.PauseManager
{
    /// <summary>
    /// Interface pour les ViewModels qui peuvent être suspendus par le PauseManager.
    /// </summary>
    public interface ISuspendable
    {
        /// <summary>
        /// Suspend l'activité du ViewModel (ex: arrêt du rendu).
        /// Appelé par PauseManager quand le chart doit être arrêté.
        /// </summary>
        void Suspend();

        /// <summary>
        /// Reprend l'activité du ViewModel.
        /// Appelé par PauseManager quand le chart redevient actif.
        /// </summary>
        void Resume();

        /// <summary>
        /// Indique si le ViewModel est actuellement suspendu.
        /// </summary>
        bool IsSuspended { get; }
    }
}
