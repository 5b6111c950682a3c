using DataAcquisition.DataStructures;
using DataAcquisition.Helpers;
using DataAcquisition.Processing.Core;
using DataAcquisition.Processing.Processors;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Processing.Statistics
{
		    /// <summary>
		    /// Processeur de signaux temps-réel pour ResultOrbite (XY Lissajous).
		    /// Gère la synchronisation des signaux X/Y et le filtrage Butterworth optionnel.
		    /// </summary>
		    public class OrbitSignalProcessor
		    {
		        private readonly string _chartId;
		        private readonly VirtualSignalCalculator _virtualCalculator;

		        // Configuration canaux
		        private double _sampleRate;
		        private string _channelXName;
		        private string _channelYName;

		        // Filtres Butterworth
		        private ButterworthFilterProcessor _filterX;
		        private ButterworthFilterProcessor _filterY;
		        private bool _isFilterActive;

		        // Lock configuration
		        private readonly object _configLock = new();

        /// <summary>
        /// The sample rate passed here is overwritten by Configure and set to 0 by Clear.
        /// </summary>
        public OrbitSignalProcessor(string chartId, VirtualSignalCalculator virtualCalculator, double sampleRate)
		        {
		            _chartId = chartId;
		            _virtualCalculator = virtualCalculator;
		            _sampleRate = sampleRate;

		            DebugHelper.Log(DebugLevel.Info, "OrbitSignalProcessor", $"✅ Créé pour chart {chartId}, SampleRate={sampleRate}Hz");
		        }

		        /// <summary>
		        /// Configure les canaux X/Y et les filtres AVANT démarrage auto-refresh.
		        /// </summary>
		        /// <param name="channelX">Nom canal X (Axe tournant 1)</param>
		        /// <param name="channelY">Nom canal Y (Axe tournant 2)</param>
		        /// <param name="settings">Configuration filtrage</param>
		        /// <param name="taskName">Nom de la tâche d'acquisition (inutilisé pour XY)</param>
		        /// <param name="sampleRate">Fréquence d'échantillonnage</param>
		        public void Configure(string channelX, string channelY, Services.Configuration.AppSettings.ChartSettings settings, string taskName, double sampleRate)
		        {
		            lock ( _configLock )
		            {
		                _channelXName = channelX;
		                _channelYName = channelY;
		                _sampleRate = sampleRate;

		                // ✅ RÉINITIALISER les filtres existants pour éviter la pollution d'état
		                _filterX = null;
		                _filterY = null;
		                _isFilterActive = false;

		                // Création des filtres uniquement si le filtrage est actif
		                if (settings?.Filter == null || !settings.Filter.IsActive)
		                {
		                    DebugHelper.Log(DebugLevel.Info, "OrbitSignalProcessor", $"Filtres désactivés pour {_chartId}");
		                    return;
		                }

                try
                {
                    // Creer 2 instances filtre (X et Y)
			            _filterX = ButterworthFilterProcessor.FromSettings(settings.Filter, sampleRate, channelX);
                    _filterY = ButterworthFilterProcessor.FromSettings(settings.Filter, sampleRate, channelY);

                    // Filtering is enabled only when both filters exist, so X and Y are always
                    // filtered together or not at all.
                    if ( _filterX != null && _filterY != null )
                    {
                        _isFilterActive = true;
                        DebugHelper.Log(DebugLevel.Info, "OrbitSignalProcessor", $"✅ Filtres configurés: {_filterX.Name}");
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("OrbitSignalProcessor", ex, "Erreur création filtres");
                    _isFilterActive = false;
                }
            }
        }

        /// <summary>
        /// Synchronise les longueurs des signaux X/Y et applique les filtres si actifs.
        /// </summary>
        public OrbitProcessedData ProcessSnapshot(SignalSegment signalX, SignalSegment signalY)
        {
            if ( signalX.IsEmpty || signalY.IsEmpty )
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitSignalProcessor",
                    $"⚠️ Signaux vides: X.IsEmpty={signalX.IsEmpty}, Y.IsEmpty={signalY.IsEmpty}");
                return default;
            }

            try
            {
                // Synchroniser les longueurs (prendre le minimum)
                var xData = signalX.Samples;
                var yData = signalY.Samples;
                // X and Y are paired sample by sample for the plot, so the longer signal is cut at
                // its end to the shorter length.
                int minLength = Math.Min(xData.Length, yData.Length);

                if ( xData.Length != minLength )
                {
                    var truncated = new double[minLength];
                    Array.Copy(xData, truncated, minLength);
                    xData = truncated;
                }

                if ( yData.Length != minLength )
                {
                    var truncated = new double[minLength];
                    Array.Copy(yData, truncated, minLength);
                    yData = truncated;
                }

                // 💾 FILTRES BUTTERWORTH (optionnels)
                lock ( _configLock )
                {
                    if ( _isFilterActive && _filterX != null && _filterY != null )
                    {
                        DebugHelper.Log(DebugLevel.Debug, "OrbitSignalProcessor", $"🔄 Application des filtres sur {minLength} points");

                        // Créer timestamps synthétiques pour SignalData (requis par processeur)
                        var baseTime = DateTime.Now;
                        var timestamps = new DateTime[minLength];
                        var sampleInterval = 1.0 / signalX.SampleRate;
                        for ( int i = 0; i < minLength; i++ )
                        {
                            timestamps[i] = baseTime.AddSeconds(i * sampleInterval);
                        }

                        // Créer SignalData avec timestamps valides
                        var signalDataX = new Models.SignalData(
                            _channelXName,
                            xData,
                            timestamps,
                            signalX.SampleRate);

                        var signalDataY = new Models.SignalData(
                            _channelYName,
                            yData,
                            timestamps,
                            signalY.SampleRate);

                        // The filters keep state between calls, so consecutive snapshots are
                        // filtered as one continuous signal until Reset is called.
                        var filteredX = _filterX.Process(signalDataX);
                        var filteredY = _filterY.Process(signalDataY);

                        xData = filteredX.Samples;
                        yData = filteredY.Samples;

                        DebugHelper.Log(DebugLevel.Debug, "OrbitSignalProcessor", $"✅ Filtres appliqués: {xData.Length} points");
                    }
                }

                // Retourner les données (filtrées ou brutes)
                return new OrbitProcessedData
                {
                    XData = xData,
                    YData = yData,
                    SampleRate = signalX.SampleRate
                };
            }
            catch ( Exception ex )
            {
                DebugHelper.LogException("OrbitSignalProcessor", ex, "Erreur ProcessSnapshot");
                return default;
            }
        }

        /// <summary>
        /// Crée un tableau de timestamps synthétiques basés sur le sample rate.
        /// </summary>
        /// <param name="length">Nombre de samples</param>
        /// <param name="sampleRate">Fréquence d'échantillonnage (Hz)</param>
        /// <returns>Tableau de timestamps relatifs (en secondes)</returns>
        private double[] CreateTimestamps(int length, double sampleRate)
        {
            var timestamps = new double[length];
            // A sample rate of zero or below falls back to a 0.001 s interval, so 5 samples give
            // times 0, 0.001, 0.002, 0.003 and 0.004.
            double interval = sampleRate > 0 ? 1.0 / sampleRate : 0.001; // Default à 1khz si rate invalide

            for ( int i = 0; i < length; i++ )
            {
                timestamps[i] = i * interval;
            }

            return timestamps;
        }

        /// <summary>
        /// Réinitialise les filtres sans vider la config (pour reset manuel).
        /// </summary>
        public void Reset()
        {
            // Clears the filter state but keeps the filters and channel names, so the next
            // snapshot starts filtering from scratch with the same settings.
            lock ( _configLock )
            {
                _filterX?.Reset();
                _filterY?.Reset();
            }
        }

        /// <summary>
        /// Vide complètement la configuration (appelé au Stop acquisition).
        /// </summary>
        public void Clear()
        {
            lock ( _configLock )
            {
                _channelXName = null;
                _channelYName = null;
                _filterX?.Reset();
                _filterY?.Reset();
                _filterX = null;
                _filterY = null;
                _isFilterActive = false;
                _sampleRate = 0;
                DebugHelper.Log(DebugLevel.Info, "OrbitSignalProcessor", $"🗑️ Processeur vidé pour chart {_chartId}");
            }
        }
		    }

		    /// <summary>
		    /// Structure pour transférer les données prétraitées entre services.
		    /// Évite les allocations multiples avec List&lt;double&gt;.
		    /// </summary>
		    public struct OrbitProcessedData
		    {
		        public double[] XData { get; set; }
		        public double[] YData { get; set; }
		        public double SampleRate { get; set; }

        /// <summary>
        /// Only XData's length is checked; ProcessSnapshot always returns X and Y arrays of equal
        /// length.
        /// </summary>
        public bool IsValid => XData != null && YData != null && XData.Length > 0;
    }
}
