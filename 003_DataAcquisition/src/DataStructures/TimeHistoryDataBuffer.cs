using DataAcquisition.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using ChartDirector;

namespace DataAcquisition.DataStructures
{
    /// <summary>
    /// Buffer optimisé pour données d'historique temporel avec stockage intelligent.
    /// Utilise des timestamps absolus (pas de compensation temporelle).
    /// </summary>
    public class TimeHistoryDataBuffer
    {
        /// <summary>
        /// One lock guards both lists; every read and write keeps _timestamps and _values the same
        /// length with index i describing one sample.
        /// </summary>
        private readonly object _lock = new();
        private readonly double _maxHistorySeconds;
        private const int DECIMATION_FACTOR = 2; // Réduire de moitié quand nécessaire
        private readonly List<DateTime> _timestamps = new();
        private readonly List<double> _values = new();

        /// <summary>
        /// Changing this only takes effect on the next add or decimation; nothing trims existing
        /// data when it is set.
        /// </summary>
        public int MaxPoints { get; set; } = 100000;
        public double MaxHistorySeconds => _maxHistorySeconds;
        public int Count
        {
            get
            {
                lock ( _lock )
                {
                    return _timestamps.Count;
                }
            }
        }
        public DateTime FirstTimestamp
        {
            get
            {
                lock ( _lock )
                {
                    return _timestamps.Count > 0 ? _timestamps[0] : DateTime.MinValue;
                }
            }
        }
        public DateTime LastTimestamp
        {
            get
            {
                lock ( _lock )
                {
                    return _timestamps.Count > 0 ? _timestamps[_timestamps.Count - 1] : DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// sampleRate is accepted but not stored or used.
        /// </summary>
        public TimeHistoryDataBuffer(double maxHistorySeconds = 86400, double sampleRate = 10000)
        {
            _maxHistorySeconds = maxHistorySeconds;
        }

        /// <summary>
        /// Ajoute des données avec timestamps absolus
        /// </summary>
        public void AddData(DateTime[] timestamps, double[] values)
        {
            // Extra elements in the longer array are ignored; only the common prefix is added.
            if ( timestamps == null || values == null || timestamps.Length == 0 )
                return;

            int length = Math.Min(timestamps.Length, values.Length);
            if ( length == 0 )
                return;

            lock ( _lock )
            {
                // Ajouter les points valides
                for ( int i = 0; i < length; i++ )
                {
                    var value = values[i];

                    // Rejeter les NaN et les Infinity
                    if ( double.IsNaN(value) || double.IsInfinity(value) )
                        continue;

                    // ✅ Utiliser le timestamp ABSOLU tel quel (temps UTC fixe)
                    _timestamps.Add(timestamps[i]);
                    _values.Add(value);
                }

                // Gestion mémoire avec limite STRICTE
                if ( _timestamps.Count >= MaxPoints )
                {
                    // Conserver 95% de la limite (les points les plus récents)
                    int keepCount = MaxPoints * 95 / 100;
                    int removeCount = _timestamps.Count - keepCount;
                    _timestamps.RemoveRange(0, removeCount);
                    _values.RemoveRange(0, removeCount);
                }

                // The size limit runs before the age limit, so the newest point always survives
                // both.
                TrimOldData();
            }
        }

        /// <summary>
        /// Ajoute un point spécial avec valeur NaN pour créer un trou visuel.
        /// Utilisé lors du passage du Logger au RT pour créer un gap visuel.
        /// </summary>
        public void AddNaNPoint(DateTime timestamp)
        {
            lock ( _lock )
            {
                _timestamps.Add(timestamp);
                _values.Add(double.NaN);
                DebugHelper.Log(DebugLevel.Debug, "TimeHistoryDataBuffer", $"🔗 NaN inséré à {timestamp:HH:mm:ss.fff} pour créer un gap");
            }
        }

        /// <summary>
        /// Ajoute un seul point avec timestamp absolu.
        /// </summary>
        public void AddPoint(DateTime timestamp, double value)
        {
            if ( double.IsNaN(value) || double.IsInfinity(value) )
                return;

            lock ( _lock )
            {
                _timestamps.Add(timestamp);  // ✅ Timestamp ABSOLU (temps UTC)
                _values.Add(value);

                // Compaction automatique si nécessaire
                if ( _timestamps.Count >= MaxPoints )
                {
                    int keepCount = MaxPoints * 95 / 100;
                    int removeCount = _timestamps.Count - keepCount;
                    _timestamps.RemoveRange(0, removeCount);
                    _values.RemoveRange(0, removeCount);
                }

                TrimOldData();
            }
        }

        /// <summary>
        /// Récupère les données pour une plage de temps (viewport).
        /// Retourne les données directement, sans décimation.
        /// </summary>
        public (DateTime[] Timestamps, double[] Values) GetDataForViewport(DateTime viewPortStartDate, DateTime viewPortEndDate)
        {
            lock ( _lock )
            {
                if ( _timestamps.Count == 0 )
                    return (null, null);

                // Convertir en arrays pour ChartDirector bSearch2
                var timestampsArray = _timestamps.ToArray();

                // Utiliser bSearch2 (ChartDirector) - DEUX RECHERCHES INCLUSIVES
                var startIndexDouble = Chart.bSearch2(timestampsArray, 0, _timestamps.Count, viewPortStartDate);
                var endIndexDouble = Chart.bSearch2(timestampsArray, 0, _timestamps.Count, viewPortEndDate);

                // Convertir en indices entiers avec arrondis INCLUSIFS
                int startIndex = (int) Math.Floor(startIndexDouble);      // ← Floor pour inclure le point avant
                int endIndex = (int) Math.Ceiling(endIndexDouble);        // ← Ceiling pour inclure le point après

                // S'assurer que les indices sont dans les limites valides
                startIndex = Math.Max(0, startIndex);
                endIndex = Math.Min(_timestamps.Count - 1, endIndex);

                if ( startIndex > endIndex )
                    return (null, null);

                // Extraction avec tranche INCLUSIVE
                int count = endIndex - startIndex + 1;
                var viewportTimestamps = Chart.arraySlice(timestampsArray, startIndex, count);
                var viewportValues = Chart.arraySlice(_values.ToArray(), startIndex, count);

                return (viewportTimestamps, viewportValues);
            }
        }

        /// <summary>
        /// Récupère toutes les données (non décimées).
        /// </summary>
        public (DateTime[] Timestamps, double[] Values) GetAllData()
        {
            lock ( _lock )
            {
                return (_timestamps.ToArray(), _values.ToArray());
            }
        }

        /// <summary>
        /// Efface toutes les données.
        /// </summary>
        public void Clear()
        {
            lock ( _lock )
            {
                _timestamps.Clear();
                _values.Clear();
            }
        }

        /// <summary>
        /// Obtient la dernière valeur ajoutée.
        /// </summary>
        public bool TryGetLastValue(out DateTime timestamp, out double value)
        {
            // NaN gap markers are skipped, so this returns the newest real sample, not necessarily
            // the last one stored.
            lock ( _lock )
            {
                for ( int i = _timestamps.Count - 1; i >= 0; i-- )
                {
                    if ( !double.IsNaN(_values[i]) )
                    {
                        timestamp = _timestamps[i];
                        value = _values[i];
                        return true;
                    }
                }

                timestamp = DateTime.MinValue;
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// The caller must hold _lock. This assumes timestamps are ascending: it stops at the first
        /// point inside the window, so an older point that arrives later is kept.
        /// </summary>
        private void TrimOldData()
        {
            if ( _timestamps.Count == 0 )
                return;

            var lastTime = _timestamps[_timestamps.Count - 1];
            // The history window is measured back from the newest sample, not from the wall clock.
            var cutoffTime = lastTime.AddSeconds(-_maxHistorySeconds);

            // Compter les points antérieurs à la coupure
            int cutIndex = 0;
            for ( int i = 0; i < _timestamps.Count; i++ )
            {
                if ( _timestamps[i] >= cutoffTime )
                    break;
                cutIndex++;
            }

            // Supprimer les données anciennes
            if ( cutIndex > 0 )
            {
                _timestamps.RemoveRange(0, cutIndex);
                _values.RemoveRange(0, cutIndex);
            }
        }

        /// <summary>
        /// Décimation intelligente pour garder un nombre raisonnable de points.
        /// </summary>
        public void DecimateIfNeeded()
        {
            lock ( _lock )
            {
                // Each pass halves the older part and keeps MaxPoints/2 recent points untouched.
                // Example: 150000 points with MaxPoints 100000 gives 100000 older points reduced
                // to 50000, plus 50000 recent points, for 100000 in total, which ends the loop.
                while ( _timestamps.Count > MaxPoints )
                {
                    // Décimer les anciens points, garder intacts les MaxPoints / 2 plus récents
                    int keepRecent = _timestamps.Count - (MaxPoints / 2);
                    if ( keepRecent <= 0 )
                        break;

                    // Garder des points plus espacés pour les anciennes données
                    var newTimestamps = new List<DateTime>();
                    var newValues = new List<double>();

                    // Pairs are averaged and stamped with the first point's time; an odd trailing
                    // point forms a window of one.
                    for ( int i = 0; i < keepRecent; i += DECIMATION_FACTOR )
                    {
                        // ✅ PRÉSERVER LES GAPS : Un point NaN signifie un vrai gap temporel
                        // Moyenner les valeurs avec NaN créerait de fausses valeurs au lieu de préserver le gap
                        double sumValue = 0;
                        int count = 0;
                        bool hasNaN = false;

                        for ( int j = 0; j < DECIMATION_FACTOR && i + j < keepRecent; j++ )
                        {
                            double val = _values[i + j];
                            if ( double.IsNaN(val) )
                            {
                                // Un point NaN est un vrai gap - ne pas le convertir en nombre
                                hasNaN = true;
                            }
                            else
                            {
                                sumValue += val;
                                count++;
                            }
                        }

                        // Ajouter le timestamp du premier point de la fenêtre
                        newTimestamps.Add(_timestamps[i]);

                        // ✅ PRÉSERVER LE GAP : Si tous les points sont NaN, garder NaN
                        // Sinon, calculer la moyenne des points valides
                        if ( hasNaN && count == 0 )
                        {
                            // La fenêtre de décimation contient uniquement des NaN - c'est un vrai gap
                            newValues.Add(double.NaN);
                        }
                        else if ( count > 0 )
                        {
                            newValues.Add(sumValue / count);
                        }
                        else
                        {
                            // Edge case: fenêtre vide (théoriquement impossible)
                            newValues.Add(double.NaN);
                        }
                    }

                    // Ajouter les points récents sans décimation
                    newTimestamps.AddRange(_timestamps.Skip(keepRecent));
                    newValues.AddRange(_values.Skip(keepRecent));

                    _timestamps.Clear();
                    _timestamps.AddRange(newTimestamps);
                    _values.Clear();
                    _values.AddRange(newValues);

                    DebugHelper.Log(DebugLevel.Debug, "TimeHistoryDataBuffer",
                        $"📉 Décimation appliquée: {_timestamps.Count} points restants");
                }

                TrimOldData();
            }
        }
    }
}
