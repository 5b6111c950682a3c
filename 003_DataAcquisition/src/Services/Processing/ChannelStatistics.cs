/*
 * Holds one channel's computed statistics (basic amplitude figures, an estimated dominant
 * frequency and an optional harmonic result) and exposes them by string key. GetValue and
 * ToDictionary use the same keys. Harmonic values are read through convenience properties that
 * fall back to 0 for amplitudes and NaN for phases when Harmonics is null. ToDictionary adds the
 * harmonic keys only when HasHarmonics is true, but GetValue always answers them.
 */
using System;
using System.Collections.Generic;
using DataAcquisition.Processing.Harmonics;

namespace DataAcquisition.Services.Processing
{
    /// <summary>
    /// Statistiques complètes pour un canal
    /// </summary>
    public class ChannelStatistics
    {
        public string ChannelName { get; set; }
        public DateTime Timestamp { get; set; }
        public int SampleCount { get; set; }
        public double SampleRate { get; set; }

        // Statistiques de base
        public double Mean { get; set; }
        public double Min { get; set; }
        public double Max { get; set; }
        public double PeakToPeak { get; set; }
        public double RMS { get; set; }
        public double StdDev { get; set; }
        public double Variance { get; set; }

        // Statistiques de fréquence
        public double DominantFrequency { get; set; }

        /// <summary>
        /// Récupère une valeur par type de fonction incluant 1X/2X
        /// </summary>
        public double GetValue(string functionType)
        {
            // An unknown or null key falls to the default branch and returns 0, which cannot be
            // told apart from a real zero value.
            switch (functionType)
            {
                case "Mean": return Mean;
                case "Min": return Min;
                case "Max": return Max;
                case "P-P": return PeakToPeak;
                case "RMS": return RMS;
                case "1X": return Amplitude1X;
                // With no Harmonics set, the phase keys return NaN rather than 0.
                case "Φ1X": return Phase1X;
                case "2X": return Amplitude2X;
                case "Φ2X": return Phase2X;
                default: return 0;
            }
        }

        /// <summary>
        /// Convertit les statistiques en dictionnaire pour la sérialisation
        /// </summary>
        public Dictionary<string, double> ToDictionary()
        {
            var result = new Dictionary<string, double>
            {
                ["Mean"] = Mean,
                ["Min"] = Min,
                ["Max"] = Max,
                ["P-P"] = PeakToPeak,
                ["RMS"] = RMS
            };

            // Harmonic keys are present only when Harmonics is non-null and reports IsValid, so a
            // reader of the dictionary must check that the key exists rather than expect all nine
            // entries.
            if (HasHarmonics)
            {
                result["1X"] = Amplitude1X;
                result["Φ1X"] = Phase1X;
                result["2X"] = Amplitude2X;
                result["Φ2X"] = Phase2X;
            }

            return result;
        }
        // ===== HARMONIQUES =====
        public HarmonicResult Harmonics { get; set; }

        // ===== PROPRIÉTÉS DE CONVENANCE =====
        public double Amplitude1X => Harmonics?.Amplitude1X ?? 0;
        /// <summary>
        /// NaN marks a missing phase, so it stays distinct from a real phase of 0.
        /// </summary>
        public double Phase1X => Harmonics?.Phase1X ?? double.NaN;
        public double Amplitude2X => Harmonics?.Amplitude2X ?? 0;
        public double Phase2X => Harmonics?.Phase2X ?? double.NaN;
        /// <summary>
        /// False when Harmonics is null, so ToDictionary then returns just the five basic keys.
        /// </summary>
        public bool HasHarmonics => Harmonics?.IsValid ?? false;
    }
}
