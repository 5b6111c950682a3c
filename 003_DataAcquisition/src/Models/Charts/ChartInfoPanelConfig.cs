using System.Collections.Generic;
using DataAcquisition.Models.Charting;

namespace DataAcquisition.Models.Charts
{
    /// <summary>
    /// Configuration du panel d'informations latéral d'un chart.
    /// Chaque type de chart (Temporel, FFT, Orbite, Trend) doit configurer ce panel.
    /// 
    /// OBJECTIF:
    /// - Gérer l'affichage des informations pertinentes pour chaque type de chart
    /// - Permettre l'extensibilité (ajouter de nouveaux types de chart facilement)
    /// - Maintenir les positions des curseurs pour chaque type de chart
    /// </summary>
    public class ChartInfoPanelConfig
    {
        /// <summary>
        /// Type de chart associé à cette configuration
        /// </summary>
        public ChartType ChartType { get; set; }
        
        /// <summary>
        /// Afficher la légende des courbes (dans le panel info)
        /// </summary>
        public bool ShowLegend { get; set; }
        
        /// <summary>
        /// Afficher les curseurs (disponibles même sans affichage dans le chart)
        /// </summary>
        public bool ShowCursors { get; set; }
        
        /// <summary>
        /// Nombre de curseurs disponibles (0, 1 ou 2)
        /// </summary>
        public int CursorCount { get; set; }
        
        /// <summary>
        /// Afficher le delta entre curseurs (si 2 curseurs)
        /// Utile pour: Chart Temporel (temps δ), FFT (fréquence δ)
        /// </summary>
        public bool ShowCursorDelta { get; set; }
        
        /// <summary>
        /// Afficher les valeurs aux points d'intersection des curseurs
        /// </summary>
        public bool ShowIntersectionValues { get; set; }
        
        /// <summary>
        /// Afficher les informations personnalisées (FFT: Fréquence, magnitude...)
        /// </summary>
        public bool ShowCustomInfo { get; set; }
        
        /// <summary>
        /// En-tête du groupe d'informations personnalisées
        /// </summary>
        public string CustomInfoTitle { get; set; }
        
        /// <summary>
        /// Éléments de l'informations personnalisées avec labels
        /// </summary>
        public List<CustomInfoItem> CustomInfoItems { get; set; }
        
        /// <summary>
        /// Largeur du panel en pixels
        /// </summary>
        public double PanelWidth { get; set; }
        
        /// <summary>
        /// Properties set in an object initializer overwrite these defaults, so the factory methods
        /// below decide the width and items of each chart type.
        /// </summary>
        public ChartInfoPanelConfig()
        {
            CustomInfoItems = new List<CustomInfoItem>();
            PanelWidth = 150;
        }
        
        /// <summary>
        /// Factory: Configuration selon le type de chart
        /// </summary>
        public static ChartInfoPanelConfig CreateForChartType(ChartType chartType)
        {
            // Time and TimeHistory share one configuration whose ChartType is set to Time, so the
            // returned ChartType does not always match the requested one.
            switch (chartType)
            {
                case ChartType.Time:
                case ChartType.TimeHistory:
                    // Two cursors are paired with ShowCursorDelta. The delta is only meaningful
                    // when CursorCount is 2.
                    return CreateTimeConfig();
                case ChartType.Trend:
                    return CreateTrendConfig();
                case ChartType.TrendTable:
                    // A PanelWidth of 0 with everything turned off means no side panel is laid out
                    // for the numeric table.
                    return CreateTrendTableConfig();
                case ChartType.Orbit:
                    // Orbit has no shared time axis, so cursors are off and amplitude and phase
                    // come only through the custom info items.
                    return CreateOrbitConfig();
                case ChartType.FFT:
                    // FFT uses a single cursor, so ShowCursorDelta stays false and only the values
                    // at that frequency are shown.
                    return CreateFFTConfig();
                case ChartType.PowerMeter:
                    return CreatePowerMeterConfig();
                default:
                    // Unlisted chart types fall back to a narrower 120-pixel panel with only the
                    // legend, and ChartType keeps its default enum value.
                    return CreateDefaultConfig();
            }
        }
        
        /// <summary>
        /// Configuration pour Time Chart / TimeHistory:
        /// - Légende par défaut visible (compacte, expandée si clic)
        /// - Curseurs: delta temps + amplitudes aux intersections (toujours visibles)
        /// </summary>
        private static ChartInfoPanelConfig CreateTimeConfig()
        {
            // In this initializer ShowLegend and ShowIntersectionValues are on for Time charts.
            // Any chart built on this config must render both.
            return new ChartInfoPanelConfig
            {
                ChartType = ChartType.Time,
                ShowLegend = true,
                ShowCursors = true,
                CursorCount = 2,
                ShowCursorDelta = true,           // Delta temps visible
                ShowIntersectionValues = true,    // Valeurs aux intersections
                ShowCustomInfo = false,           // Pas d'infos supplémentaires pour Time
                PanelWidth = 150
            };
        }
        /// <summary>
        /// Configuration pour Trend Chart (axe Y = valeur, axe X = temps):
        /// - Légende visible (expandée si clic)
        /// - Curseurs: delta temps + valeurs Y aux intersections (par courbe)
        /// </summary>
        private static ChartInfoPanelConfig CreateTrendConfig()
        {
            return new ChartInfoPanelConfig
            {
                ChartType = ChartType.Trend,
                ShowLegend = true,
                ShowCursors = true,
                CursorCount = 2,
                ShowCursorDelta = true,           // Delta temps affiché
                ShowIntersectionValues = true,    // Valeurs aux intersections
                ShowCustomInfo = false,           // Pas d'infos supplémentaires
                PanelWidth = 150
            };
        }

        /// <summary>
        /// Configuration pour Trend Table (numérique, pas de curseurs):
        /// - PAS de légende
        /// - PAS de curseurs (données numériques affichées en temps réel)
        /// </summary>
        private static ChartInfoPanelConfig CreateTrendTableConfig()
        {
            return new ChartInfoPanelConfig
            {
                ChartType = ChartType.TrendTable,
                ShowLegend = false,               // Compact, TrendTable n'a pas de légende naturelle
                ShowCursors = false,              // Pas de curseurs pour tableau numérique
                CursorCount = 0,
                ShowCursorDelta = false,
                ShowIntersectionValues = false,
                ShowCustomInfo = false,
                PanelWidth = 0                    // Pas de panel si pas d'info
            };
        }
        
        /// <summary>
        /// Configuration pour Orbit Chart (XY):
        /// - Légende visible (expandée si clic)
        /// - PAS de curseurs classiques (Orbite n'a pas d'axe temporel commun)
        /// - Custom info: Amplitude X, Amplitude Y, Phase
        /// </summary>
        private static ChartInfoPanelConfig CreateOrbitConfig()
        {
            return new ChartInfoPanelConfig
            {
                ChartType = ChartType.Orbit,
                ShowLegend = true,  // ✅ Légende visible
                ShowCursors = false,  // Pas de curseurs pour Orbit
                CursorCount = 0,
                ShowCursorDelta = false,
                ShowIntersectionValues = false,
                ShowCustomInfo = true,  // ✅ Custom info: amplitudes + phase
                CustomInfoTitle = "Orbit Info",
                CustomInfoItems = new List<CustomInfoItem>
                {
                    new CustomInfoItem { Label = "Amplitude X", ValueFormat = "{0:F3}" },
                    new CustomInfoItem { Label = "Amplitude Y", ValueFormat = "{0:F3}" },
                    new CustomInfoItem { Label = "Phase", ValueFormat = "{0:F1}°" }
                },
                PanelWidth = 150
            };
        }
        
        /// <summary>
        /// Configuration pour FFT Chart:
        /// - Légende visible (expandée si clic)
        /// - Un curseur de fréquence
        /// - Custom info: Fréquence, Amplitude, Phase
        /// </summary>
        private static ChartInfoPanelConfig CreateFFTConfig()
        {
            return new ChartInfoPanelConfig
            {
                ChartType = ChartType.FFT,
                ShowLegend = true,  // ✅ Légende visible
                ShowCursors = true,  // Curseur fréquence
                CursorCount = 1,
                ShowCursorDelta = false,
                ShowIntersectionValues = true,  // Valeurs à la fréquence du curseur
                ShowCustomInfo = true,  // ✅ Custom info: Fréquence, Amplitude, Phase
                CustomInfoTitle = "FFT Info",
                CustomInfoItems = new List<CustomInfoItem>
                {
                    new CustomInfoItem { Label = "Fréquence", ValueFormat = "{0:F2} Hz" },
                    new CustomInfoItem { Label = "Amplitude", ValueFormat = "{0:F3}" },
                    new CustomInfoItem { Label = "Phase", ValueFormat = "{0:F1}°" }
                },
                PanelWidth = 150
            };
        }
        
        /// <summary>
        /// Configuration pour PowerMeter Chart:
        /// - Légende visible (multi-panel)
        /// - PAS de curseurs (pas d'axe temporel commun)
        /// - Custom info: Puissance, Courant, Tension
        /// </summary>
        private static ChartInfoPanelConfig CreatePowerMeterConfig()
        {
            return new ChartInfoPanelConfig
            {
                ChartType = ChartType.PowerMeter,
                ShowLegend = true,  // ✅ Légende visible (multi-panel)
                ShowCursors = false,  // Pas de curseurs pour PowerMeter
                CursorCount = 0,
                ShowCursorDelta = false,
                ShowIntersectionValues = false,
                ShowCustomInfo = true,  // ✅ Custom info: P, I, U
                CustomInfoTitle = "Power Info",
                CustomInfoItems = new List<CustomInfoItem>
                {
                    new CustomInfoItem { Label = "Puissance", ValueFormat = "{0:F2} W" },
                    new CustomInfoItem { Label = "Courant", ValueFormat = "{0:F3} A" },
                    new CustomInfoItem { Label = "Tension", ValueFormat = "{0:F2} V" }
                },
                PanelWidth = 150
            };
        }
        
        /// <summary>
        /// Configuration par défaut (fallback)
        /// </summary>
        private static ChartInfoPanelConfig CreateDefaultConfig()
        {
            return new ChartInfoPanelConfig
            {
                ShowLegend = true,
                ShowCursors = false,
                CursorCount = 0,
                ShowCursorDelta = false,
                ShowIntersectionValues = false,
                ShowCustomInfo = false,
                PanelWidth = 120
            };
        }
    }
    
    /// <summary>
    /// Élément informations pour les informations personnalisées du chart (FFT, Orbite, etc.)
    /// </summary>
    public class CustomInfoItem
    {
        /// <summary>
        /// Label de l'élément (clé à afficher)
        /// </summary>
        public string Label { get; set; }
        
        /// <summary>
        /// Format de la valeur pour le binding (ex: "{0:F2} Hz")
        /// </summary>
        public string ValueFormat { get; set; }
        
        /// <summary>
        /// Valeur actuelle
        /// </summary>
        public double Value { get; set; }
        
        /// <summary>
        /// Unité optionnelle
        /// </summary>
        public string Unit { get; set; }
        
        /// <summary>
        /// Retourne la valeur formattée pour affichage
        /// </summary>
        public string FormattedValue
        {
            get
            {
                // A malformed ValueFormat makes string.Format throw FormatException. The catch
                // falls back to the bare value in the current culture instead of breaking the
                // binding.
                try { return string.Format(ValueFormat ?? "{0}", Value); }
                catch { return Value.ToString(); }
            }
        }
    }
}
