using DataAcquisition.Services.Configuration;

namespace DataAcquisition.Models
{
    /// <summary>
    /// Configuration du déclenchement pour l'échantillonnage synchronisé.
    /// Contrôle comment les signaux sont triggerés et échantillonnés.
    /// </summary>
    public class TriggerConfig
    {
        /// <summary>
        /// Active/désactive le trigger pour ce traitement
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// Nombre de marqueurs virtuels à générer entre les trigger reels
        /// </summary>
        public int EquidistantMarkers { get; set; }

        /// <summary>
        /// Mode d'échantillonnage
        /// "equidistant" = Indices uniformément répartis
        /// </summary>
        public string Mode { get; set; }

        /// <summary>
        /// Nombre de samples prélevés avant chaque marqueur
        /// </summary>
        public int PreTriggerSamples { get; set; }

        /// <summary>
        /// Configuration des voies de trigger
        /// Permet de gérer plusieurs trigger (par voie)
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<TriggerChannelConfig> Channels { get; set; }
        
        /// <summary>
        /// Signaux EU/virtuels pour le trigger
        /// Permet d'utiliser des signaux calculés (RPM, puissance, etc.) comme trigger
        /// </summary>
        public System.Collections.Generic.List<VirtualSignalConfig> VirtualSignals { get; set; }
        
        /// <summary>
        /// Signaux virtuels calculés aux frames trigger.
        /// </summary>
        public System.Collections.Generic.List<VirtualTriggerSignalConfig> VirtualTriggerSignals { get; set; } 
            = new System.Collections.Generic.List<VirtualTriggerSignalConfig>();
    }

    /// <summary>
    /// Configuration d'un signal virtuel déclenché par trigger
    /// Ce signal virtuel est calculé depuis un canal source UNIQUEMENT aux frames trigger
    /// </summary>
    public class VirtualTriggerSignalConfig
    {
        /// <summary>
        /// Nom du canal source du trigger d'origine
        /// </summary>
        public string OriginalChannel { get; set; }

        /// <summary>
        /// Nom du signal virtuel triggerisé
        /// </summary>
        public string VirtualChannelName { get; set; }

        /// <summary>
        /// Unité d'affichage du trigger (Ex: "RPM", "Hz")
        /// </summary>
        public string RevolutionUnit { get; set; }

        /// <summary>
        /// Index du canal dans la configuration
        /// </summary>
        public int TriggerChannelNumber { get; set; }
    }
}
