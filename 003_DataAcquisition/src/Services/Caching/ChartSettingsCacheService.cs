/*
 * Holds ChartSettings in memory by chart id, in front of the project manager. Reads fall back to
 * the project and keep any non-null result. Saves write only to memory and set a dirty flag.
 * PersistAllToProjectAsync later pushes every cached entry to the project and clears the flag.
 * Nearly all failures are swallowed silently.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.ProjectManagement;

namespace DataAcquisition.Services.Caching
{
    /// <summary>
    /// Implémentation du cache mémoire pour les chart settings
    /// </summary>
    public class ChartSettingsCacheService : IChartSettingsCacheService
    {
        /// <summary>
        /// Single operations are thread-safe. _isDirty is a plain bool with no lock around it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChartSettings> _cache = new();
        private readonly IProjectManagerService _projectManager;
        private bool _isDirty = false;

        public ChartSettingsCacheService(IProjectManagerService projectManager)
        {
            _projectManager = projectManager;
        }

        /// <summary>
        /// Returns null both when the project has no settings and on any exception. A null chartId
        /// makes the dictionary throw, which ends up here as null. Null results are not cached, so
        /// the next call asks the project again.
        /// </summary>
        public async Task<ChartSettings?> GetChartSettingsAsync(string chartId)
        {
            try
            {
                // 1. Vérifier le cache mémoire
                if (_cache.TryGetValue(chartId, out var cachedSettings))
                {
                    return cachedSettings;
                }

                // 2. Charger depuis le projet
                var loadedSettings = await _projectManager.LoadChartSettings(chartId);
                if (loadedSettings != null)
                {
                    _cache[chartId] = loadedSettings;
                }

                return loadedSettings;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Task SaveChartSettingsAsync(string chartId, ChartSettings settings)
        {
            try
            {
                // Sauvegarder dans le cache
                _cache[chartId] = settings ?? throw new ArgumentNullException(nameof(settings));
                _isDirty = true;
                // CRITIQUE: Ne PAS appeler PersistAllToProjectAsync() ici
                // Sinon on obtient: SaveChartSettingsAsync -> PersistAllToProjectAsync -> SaveChartSettings -> SaveConfiguration -> StateChanged
                // Le projet sera sauvegardé manuellement ou sur événement StateChanged
            }
            catch (Exception)
            {
            }
            return Task.CompletedTask;
        }

        public async Task<bool> RemoveChartSettingsAsync(string chartId)
        {
            // Returns false if the id is absent. Removal touches neither the dirty flag nor the
            // project.
            return _cache.TryRemove(chartId, out _);
        }

        public async Task<IEnumerable<string>> GetAllCachedChartIdsAsync()
        {
            // ConcurrentDictionary.Keys returns a snapshot, so later changes do not show up in it.
            return _cache.Keys;
        }

        public async Task PersistAllToProjectAsync()
        {
            // Writes nothing unless a save happened since the last persist or clear. Otherwise
            // every cached entry is written, not only the changed ones.
            if (!_isDirty || _cache.IsEmpty) return;

            try
            {
                foreach (var kvp in _cache)
                {
                    try
                    {
                        var chartId = kvp.Key;
                        var settings = kvp.Value;

                        // Sauvegarder dans le projet
                        await _projectManager.SaveChartSettings(chartId, settings);
                    }
                    catch (Exception)
                    {
                    }
                }
                // Cleared even if some entries failed to save above, so those failures are not
                // retried.
                _isDirty = false;
            }
            catch (Exception)
            {
            }
        }

        public void ClearCache()
        {
            // Drops unsaved changes without writing them to the project.
            _cache.Clear();
            _isDirty = false;
        }
    }
}
