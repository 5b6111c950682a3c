namespace DataAcquisition.ViewModels.Charts.Base
{
    /// <summary>
    /// Interface pour les viewmodels qui supportent la suspension d'acquisition
    /// </summary>
    public interface ISuspendable
    {
        /// <summary>
        /// Resume is expected to undo a previous Suspend.
        /// </summary>
        void Suspend();
        void Resume();
    }
}
