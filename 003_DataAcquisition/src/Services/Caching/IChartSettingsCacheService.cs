#nullable enable
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using DataAcquisition.Contracts.Charts;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Database;
using DataAcquisition.Services.Dialogs;
using AppSettings = DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition.Services.Caching;

/// <summary>
/// Service de cache pour les paramètres de charts
/// Compatible avec les systèmes de cache existants (TaskAndSampleRate, Trigger, etc.)
/// </summary>
public interface IChartSettingsCacheService
{
    /// <summary>
    /// Charge les settings d'un chart depuis la base SQLite
    /// </summary>
    Task<AppSettings.ChartSettings?> GetChartSettingsAsync(string chartId);

    /// <summary>
    /// Sauvegarde les settings d'un chart en cache (sera persisté par UnifiedCacheService)
    /// </summary>
    Task SaveChartSettingsAsync(string chartId, AppSettings.ChartSettings settings);

    /// <summary>
    /// Supprime les settings d'un chart du cache
    /// </summary>
    Task<bool> RemoveChartSettingsAsync(string chartId);

    /// <summary>
    /// Récupère tous les IDs de charts dans le cache
    /// </summary>
    Task<IEnumerable<string>> GetAllCachedChartIdsAsync();

    /// <summary>
    /// Persiste tous les settings de charts vers la base SQLite
    /// </summary>
    Task PersistAllToProjectAsync();

    /// <summary>
    /// Vide uniquement le cache mémoire (sans affecter SQLite)
    /// </summary>
    void ClearCache();
}
