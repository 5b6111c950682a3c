using System;
using System.Collections.Generic;

namespace DataAcquisition.Models
{
    /// <summary>
    /// Conteneur de données de signal avec métadonnées.
    /// Pattern Value Object pour garantir l'immutabilité des données reçues.
    /// </summary>
    public class SignalData
    {
        public string ChannelName { get; }
        
        /// <summary>
        /// Samples du signal (jamais null).
        /// </summary>
        public double[] Samples { get; }
        
        /// <summary>
        /// Timestamps correspondant aux samples (jamais null).
        /// </summary>
        public DateTime[] Timestamps { get; }
        
        public double SampleRate { get; }
        public SignalMetadata Metadata { get; }
        
        public SignalData(string channelName, double[] samples, DateTime[] timestamps, 
                         double sampleRate, SignalMetadata metadata = null)
        {
            ChannelName = channelName ?? throw new ArgumentNullException(nameof(channelName));
            // Only the references are checked. The arrays are kept as given and not copied, so a
            // caller that changes them later changes this object too.
            Samples     = samples     ?? throw new ArgumentNullException(nameof(samples));
            Timestamps  = timestamps  ?? throw new ArgumentNullException(nameof(timestamps));
            SampleRate  = sampleRate;
            // A missing metadata object is replaced with a new one, so Metadata is never null and
            // WithProcessedSamples can always clone it.
            Metadata    = metadata    ?? new SignalMetadata();
        }
        
        /// <summary>
        /// Retourne une copie du signal avec nouveaux samples traités (pattern fonctionnel)
        /// </summary>
        public SignalData WithProcessedSamples(double[] newSamples, string processingInfo)
        {
            // The clone is taken first so that the history entry goes only to the new instance.
            // The list on the source signal stays unchanged.
            var newMetadata = Metadata.Clone();
            newMetadata.ProcessingHistory.Add(processingInfo);
            
            // The new signal shares the same Timestamps array, so newSamples must have the same
            // length as Timestamps for sample i to keep its time; the constructor does not check
            // this.
            return new SignalData(ChannelName, newSamples, Timestamps, SampleRate, newMetadata);
        }
        
        public int Length => Samples.Length;
        
        public override string ToString() => 
            $"{ChannelName}: {Samples.Length} samples @ {SampleRate}Hz";
    }
    
    /// <summary>
    /// Métadonnées du signal
    /// </summary>
    public class SignalMetadata
    {
        public string Unit { get; set; } = "V";
        public string Description { get; set; }
        /// <summary>
        /// The default uses local time, not UTC, which differs from the UTC timestamps used by the
        /// cache and the broadcaster.
        /// </summary>
        public DateTime AcquisitionTime { get; set; } = DateTime.Now;
        public List<string> ProcessingHistory { get; set; } = new List<string>();
        
        public SignalMetadata Clone() => new SignalMetadata
        {
            Unit = Unit,
            Description = Description,
            AcquisitionTime = AcquisitionTime,
            ProcessingHistory = new List<string>(ProcessingHistory)
        };
    }
}
