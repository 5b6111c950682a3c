using DataAcquisition.Helpers;
using DataAcquisition.Services.Caching;
using System;

namespace DataAcquisition.Constants
{
    /// <summary>
    /// Constantes globales de disposition des graphiques
    /// ✅ Centralise les valeurs hardcodées pour éviter les incohérences
    /// </summary>
    public static class ChartLayoutConstants
    {
        // ========== CONSTANTES FIXES ==========

        /// <summary>
        /// Nombre de colonnes FIXE : 2
        /// Layout : toujours 2 colonnes, rangées variables
        /// </summary>
        public const int GRID_COLUMNS = 2;

        // ========== CONSTANTES CONFIGURABLES ==========

        /// <summary>
        /// Minimum de graphiques par panel : 2
        /// </summary>
        public const int MIN_CHARTS_PER_PANEL = 2;

        /// <summary>
        /// Maximum de graphiques par panel : 6
        /// </summary>
        public const int MAX_CHARTS_PER_PANEL = 6;

        /// <summary>
        /// Valeur par défaut : 6 graphiques
        /// </summary>
        public const int DEFAULT_CHARTS_PER_PANEL = 6;

        // ========== PROPRIÉTÉ STATIQUE (mise à jour dynamique) ==========

        /// <summary>
        /// Nombre de graphiques par panel configurable
        /// ✅ Peut être modifié à l'exécution via UpdateChartsPerPanel
        /// </summary>
        private static int _currentChartsPerPanel = DEFAULT_CHARTS_PER_PANEL;

        /// <summary>
        /// Propriété statique pour accéder à la valeur courante
        /// </summary>
        public static int CurrentChartsPerPanel
        {
            get => _currentChartsPerPanel;
            private set => _currentChartsPerPanel = value;
        }

        // ========== CALCULÉES (LECTURE SEULE) ==========

        /// <summary>
        /// Nombre de rangées de la grille (calculé dynamiquement)
        /// Exemple: 4 graphiques = 2 rangées | 5 graphiques = 3 rangées | 6 graphiques = 3 rangées
        /// </summary>
        public static int GridRows =>
            (int)Math.Ceiling(CurrentChartsPerPanel / (double)GRID_COLUMNS);

        // ========== INITIALISATION ==========

        /// <summary>
        /// Initialise les constantes depuis le UnifiedCacheService
        /// </summary>
        public static void Initialize(IUnifiedCacheService cache)
        {
            try
            {
                // A null cache or null config leaves ChartsPerPanel unset, which fails the range
                // check below.
                var appConfig = cache?.GetApplicationConfig();

                // Only values from 2 to 6 are accepted; anything else resets to the default of 6
                // instead of being clamped.
                if (appConfig?.ChartsPerPanel >= MIN_CHARTS_PER_PANEL &&
                    appConfig.ChartsPerPanel <= MAX_CHARTS_PER_PANEL)
                {
                    _currentChartsPerPanel = appConfig.ChartsPerPanel;
                    DebugHelper.Log(DebugLevel.Info, "ChartLayoutConstants",
                        $"✅ Initialisé avec ChartsPerPanel = {_currentChartsPerPanel}");
                }
                else
                {
                    // Calling Initialize again overwrites any value set earlier through
                    // UpdateChartsPerPanel.
                    _currentChartsPerPanel = DEFAULT_CHARTS_PER_PANEL;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ChartLayoutConstants", ex, "Erreur initialisation, utilisation défaut");
                _currentChartsPerPanel = DEFAULT_CHARTS_PER_PANEL;
            }
        }

        /// <summary>
        /// Met à jour la valeur courante (bornée entre le minimum et le maximum)
        /// </summary>
        public static void UpdateChartsPerPanel(int newValue)
        {
            // Unlike Initialize, out-of-range values are clamped here, e.g. 9 becomes 6 and 0
            // becomes 2.
            if (newValue < MIN_CHARTS_PER_PANEL)
                newValue = MIN_CHARTS_PER_PANEL;
            if (newValue > MAX_CHARTS_PER_PANEL)
                newValue = MAX_CHARTS_PER_PANEL;

            // Only a real change is stored and logged; nothing notifies GridRows readers.
            if (_currentChartsPerPanel != newValue)
            {
                _currentChartsPerPanel = newValue;
                DebugHelper.Log(DebugLevel.Info, "ChartLayoutConstants",
                    $"🔄 ChartsPerPanel mis à jour → {_currentChartsPerPanel}");
            }
        }
    }
}
