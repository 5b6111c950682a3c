using System;

namespace DataAcquisition.Models.Acquisition
{
    /// <summary>
    /// Données de forme d'onde (waveform) pour l'affichage sur les graphiques.
    /// Représente un bloc homogène de données avec taux d'échantillonnage constant.
    /// </summary>
    public class WaveformData
    {
        /// <summary>
        /// Échantillons de données (valeurs Y).
        /// </summary>
        public double[] Samples { get; set; }

        /// <summary>
        /// Horodatages correspondants (valeurs X) en secondes.
        /// </summary>
        public double[] Timestamps { get; set; }

        /// <summary>
        /// Nom du canal source.
        /// </summary>
        public string ChannelName { get; set; }

        /// <summary>
        /// Taux d'échantillonnage en Hz.
        /// </summary>
        public double SampleRate { get; set; }

        /// <summary>
        /// Horodatage d'acquisition (pour synchronisation).
        /// </summary>
        public DateTime AcquisitionTime { get; set; }

        /// <summary>
        /// Nombre d'échantillons dans ce bloc.
        /// </summary>
        public int Length => Samples?.Length ?? 0;

        /// <summary>
        /// The arrays are stored as given, not copied, and their lengths are not checked against
        /// each other. Length is based on Samples alone.
        /// </summary>
        public WaveformData(string channelName, double[] samples, double[] timestamps, double sampleRate)
        {
            ChannelName = channelName;
            Samples = samples;
            Timestamps = timestamps;
            SampleRate = sampleRate;
            // The time is taken in UTC when the block is constructed, not when the samples were
            // actually acquired.
            AcquisitionTime = DateTime.UtcNow;
        }
    }
}
