using System.Collections.Generic;
using DataAcquisition.Models.Charting;

namespace DataAcquisition.Models.Charts
{
    /// <summary>
    /// Configuration déclarative des boutons toolbar par chart.
    /// 
    /// OBJECTIF:
    /// - Permet aux charts de dire EXACTEMENT quels boutons ils supportent
    /// - Base commune et cohérente (Settings, Maximize, Close, ResizeGrip)
    /// - Boutons supplémentaires selon le type de chart
    /// - Facile à maintenir et à étendre
    /// 
    /// UTILISATION:
    /// ```csharp
    /// var config = new ChartRoleConfig();
    /// config.EnableRole(ToolbarRole.Zoom);
    /// config.EnableRole(ToolbarRole.Export);
    /// config.EnableRole(ToolbarRole.FFTMarkers);
    /// ```
    /// </summary>
    public class ChartRoleConfig
    {
        /// <summary>
        /// A HashSet makes enabling a role twice harmless and gives no ordering. Consumers must not
        /// depend on the order roles were added in.
        /// </summary>
        private readonly HashSet<ToolbarRole> _enabledRoles;
        
        public ChartRoleConfig()
        {
            _enabledRoles = new HashSet<ToolbarRole>();
        }
        
        /// <summary>
        /// Duplicate roles in the params array collapse into one entry.
        /// </summary>
        public ChartRoleConfig(params ToolbarRole[] roles) : this()
        {
            foreach (var role in roles)
            {
                _enabledRoles.Add(role);
            }
        }
        
        /// <summary>
        /// Vérifie si un rôle est activé pour ce chart
        /// </summary>
        public bool IsRoleEnabled(ToolbarRole role)
        {
            return _enabledRoles.Contains(role);
        }
        
        /// <summary>
        /// Active un rôle
        /// </summary>
        public void EnableRole(ToolbarRole role)
        {
            _enabledRoles.Add(role);
        }
        
        /// <summary>
        /// Désactive un rôle
        /// </summary>
        public void DisableRole(ToolbarRole role)
        {
            _enabledRoles.Remove(role);
        }
        
        /// <summary>
        /// Active/désactive un rôle
        /// </summary>
        public void ToggleRole(ToolbarRole role)
        {
            // Toggle is a check-then-act on a HashSet that is not thread-safe, so it must be
            // called from one thread at a time.
            if (IsRoleEnabled(role))
                DisableRole(role);
            else
                EnableRole(role);
        }
        
        /// <summary>
        /// Crée une configuration par défaut pour chaque type de chart.
        /// 
        /// BASE COMMUNE:
        /// - Settings, Maximize, Close, ResizeGrip (toujours présents dans tous les charts)
        /// 
        /// RÔLES SUPPLÉMENTAIRES PAR TYPE:
        /// - TimeHistory: Pointer, Cursors, Zoom, Export, Pause/Resume, Measurements
        /// - Trend: Pointer, Cursors, Zoom, Export, Pause/Resume, Statistics, TrendFunctions
        /// - Table de tendances: Digits, Export, Statistics, Pause/Resume
        /// - Orbite: Pointer, Zoom, Export, Pause/Resume, OrbitRotation, Axes
        /// - FFT: Pointer, Cursors, Zoom, Export, Pause/Resume, FFTMarkers, Measurements
        /// - Autres: Pointer, Cursors, Zoom, Export, Pause/Resume
        /// </summary>
        public static ChartRoleConfig CreateForChartType(ChartType chartType)
        {
            var config = new ChartRoleConfig();
            
            // Always include base roles for all charts
            config.EnableRole(ToolbarRole.Settings);
            config.EnableRole(ToolbarRole.Maximize);
            config.EnableRole(ToolbarRole.Close);
            config.EnableRole(ToolbarRole.ResizeGrip);
            
            // Configuration based on chart type
            switch (chartType)
            {
                case ChartType.TimeHistory:
                    config.EnableRole(ToolbarRole.Pointer);
                    config.EnableRole(ToolbarRole.Cursors);
                    config.EnableRole(ToolbarRole.Zoom);
                    config.EnableRole(ToolbarRole.Export);
                    config.EnableRole(ToolbarRole.PauseResume);
                    config.EnableRole(ToolbarRole.Measurements);
                    break;
                    
                case ChartType.Trend:
                    config.EnableRole(ToolbarRole.Pointer);
                    config.EnableRole(ToolbarRole.Cursors);
                    config.EnableRole(ToolbarRole.Zoom);
                    config.EnableRole(ToolbarRole.Export);
                    config.EnableRole(ToolbarRole.PauseResume);
                    config.EnableRole(ToolbarRole.Statistics);
                    config.EnableRole(ToolbarRole.TrendFunctions);
                    break;
                    
                // TrendTable has no Pointer, Cursors or Zoom, which matches its info panel having
                // no cursors.
                case ChartType.TrendTable:
                    config.EnableRole(ToolbarRole.Digits);
                    config.EnableRole(ToolbarRole.Export);
                    config.EnableRole(ToolbarRole.Statistics);
                    config.EnableRole(ToolbarRole.PauseResume);
                    break;
                    
                // Orbit gets Zoom but no Cursors, consistent with its info panel setting
                // CursorCount to 0.
                case ChartType.Orbit:
                    config.EnableRole(ToolbarRole.Pointer);
                    config.EnableRole(ToolbarRole.Zoom);
                    config.EnableRole(ToolbarRole.Export);
                    config.EnableRole(ToolbarRole.PauseResume);
                    config.EnableRole(ToolbarRole.OrbitRotation);
                    config.EnableRole(ToolbarRole.Axes);
                    break;
                    
                case ChartType.FFT:
                    config.EnableRole(ToolbarRole.Pointer);
                    config.EnableRole(ToolbarRole.Cursors);
                    config.EnableRole(ToolbarRole.Zoom);
                    config.EnableRole(ToolbarRole.Export);
                    config.EnableRole(ToolbarRole.PauseResume);
                    config.EnableRole(ToolbarRole.FFTMarkers);
                    config.EnableRole(ToolbarRole.Measurements);
                    break;
                
                // This fallback also covers Time, which has no case of its own here, while
                // ChartInfoPanelConfig groups Time with TimeHistory.
                default:
                    // Generic configuration (fallback)
                    config.EnableRole(ToolbarRole.Pointer);
                    config.EnableRole(ToolbarRole.Cursors);
                    config.EnableRole(ToolbarRole.Zoom);
                    config.EnableRole(ToolbarRole.Export);
                    config.EnableRole(ToolbarRole.PauseResume);
                    break;
            }
            
            return config;
        }
        
        /// <summary>
        /// Clone la configuration (utile pour personnaliser une copie)
        /// </summary>
        public ChartRoleConfig Clone()
        {
            // The clone gets its own set, so enabling or disabling roles on the copy leaves the
            // original untouched.
            var clone = new ChartRoleConfig();
            foreach (var role in _enabledRoles)
            {
                clone.EnableRole(role);
            }
            return clone;
        }
    }
}
