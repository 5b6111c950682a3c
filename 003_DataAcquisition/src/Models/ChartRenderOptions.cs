using System.Windows.Threading;

namespace DataAcquisition.Models
{
    /// <summary>
    /// Options de configuration du rendu des charts.
    /// Permet de contrôler la fréquence de rendu pour optimiser les performances UI.
    /// </summary>
    public class ChartRenderOptions
    {
        /// <summary>
        /// Nombre maximum de charts à rendre par frame.
        /// Valeur recommandée : 2-3 pour éviter de bloquer l'UI
        /// </summary>
        public int MaxChartsPerFrame { get; set; } = 2;

        /// <summary>
        /// Fréquence globale de rendu en Hz (frames par seconde).
        /// Minimum recommandé : 15-20 Hz pour un rendu fluide
        /// </summary>
        public int GlobalFrameRate { get; set; } = 20;

        /// <summary>
        /// Active le rendu asynchrone avec Dispatcher.
        /// Permet de ne pas bloquer le thread UI lors du rendu
        /// </summary>
        public bool EnableAsyncRendering { get; set; } = true;

        /// <summary>
        /// Délai minimum entre deux rendus d'un même chart (en ms).
        /// Évite de sur-solliciter un chart individuel
        /// </summary>
        public int MinRenderDelayMs { get; set; } = 100;

        /// <summary>
        /// Priorité du dispatcher pour le rendu asynchrone.
        /// Background = ne bloque pas l'UI, Normal = équilibre
        /// </summary>
        public DispatcherPriority DispatcherPriority { get; set; } = DispatcherPriority.Background;
    }
}
