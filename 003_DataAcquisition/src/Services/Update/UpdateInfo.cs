/*
 * Fetches the latest-release description from an update server as JSON, checks the required
 * fields, and fills in a download URL when the server leaves it out. It can also hash a downloaded
 * package and compare the result with an expected SHA-256 value. Server, format and content
 * problems surface as UpdateException, with network and JSON errors wrapped around their original
 * exception. A single HttpClient with a 30-second timeout serves both calls for the life of the
 * service.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.Update
{
    public class UpdateInfo
    {
        public string Version { get; set; }
        public string Package { get; set; }
        public string DownloadUrl { get; set; }
        public long Size { get; set; }
        public string ReleaseDate { get; set; }
        public string ReleaseNotes { get; set; }
        public bool Mandatory { get; set; }
        public string Checksum { get; set; }  // SHA256
        public string MinAppVersion { get; set; }  // Version minimale requise pour appliquer cette MAJ
        public string[] Features { get; set; }  // Liste des nouvelles fonctionnalités
    }

    /// <summary>
    /// Service de mise à jour :
    /// - TrimEnd('/') → évite double slash
    /// - Parsing robuste du JSON
    /// - Timeout et gestion d'erreurs
    /// </summary>
    public class UpdateService
    {
        private readonly HttpClient _httpClient;
        private readonly JsonSerializerOptions _jsonOptions;

        public UpdateService()
        {
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30) // 30 secondes
            };

            // Keys bind to properties by name, ignoring case only, so "version" fills Version; no
            // naming policy is set.
            _jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
            };
        }

        public async Task<UpdateInfo> GetLatestVersionAsync(string updateServerUrl)
        {
            // Nettoyage de l'URL : supprime le slash final
            string baseUrl = updateServerUrl.TrimEnd('/');
            string url = $"{baseUrl}/api/latest";

            DebugHelper.Log(DebugLevel.Info, "UpdateService", $"🌐 Vérification des mises à jour : {url}", "GetLatestVersionAsync");

            try
            {
                // A timeout surfaces as TaskCanceledException, not HttpRequestException, so it
                // goes through the last catch and reaches the caller unwrapped.
                using var response = await _httpClient.GetAsync(url);

                if (!response.IsSuccessStatusCode)
                {
                    DebugHelper.Log(DebugLevel.Warning, "UpdateService",
                        $"⚠ Réponse serveur : {response.StatusCode} - {response.ReasonPhrase}", "GetLatestVersionAsync");
                    // This UpdateException, like the others thrown inside the try, matches neither
                    // of the first two catches; the final catch logs it and rethrows it unchanged.
                    throw new UpdateException($"Serveur a répondu {response.StatusCode}");
                }

                string json = await response.Content.ReadAsStringAsync();

                if (string.IsNullOrWhiteSpace(json))
                {
                    DebugHelper.Log(DebugLevel.Warning, "UpdateService", "⚠ Réponse vide du serveur", "GetLatestVersionAsync");
                    throw new UpdateException("Réponse vide du serveur");
                }

                DebugHelper.Log(DebugLevel.Info, "UpdateService", $"📥 JSON reçu ({json.Length} caractères)", "GetLatestVersionAsync");

                // A JSON body of "null" deserializes to null and is handled just below; malformed
                // JSON throws JsonException, which becomes an UpdateException.
                var updateInfo = JsonSerializer.Deserialize<UpdateInfo>(json, _jsonOptions);

                if (updateInfo == null)
                {
                    DebugHelper.Log(DebugLevel.Error, "UpdateService", "❌ Désérialisation retournée null", "GetLatestVersionAsync");
                    throw new UpdateException("Impossible de lire les informations de mise à jour");
                }

                // Vérifications basiques
                if (string.IsNullOrWhiteSpace(updateInfo.Version))
                {
                    DebugHelper.Log(DebugLevel.Error, "UpdateService", "❌ Version manquante dans JSON", "GetLatestVersionAsync");
                    throw new UpdateException("Champ 'version' manquant");
                }

                if (string.IsNullOrWhiteSpace(updateInfo.Package))
                {
                    DebugHelper.Log(DebugLevel.Error, "UpdateService", "❌ Package manquant dans JSON", "GetLatestVersionAsync");
                    throw new UpdateException("Champ 'package' manquant");
                }

                // Si download_url manquant → on le construit proprement
                if (string.IsNullOrWhiteSpace(updateInfo.DownloadUrl))
                {
                    if (updateInfo.Package.StartsWith("http://") || updateInfo.Package.StartsWith("https://"))
                    {
                        // URL complète : garder telle quelle
                        updateInfo.DownloadUrl = updateInfo.Package;
                    }
                    else
                    {
                        // Chemin relatif : sous le dossier "latest" du serveur
                        updateInfo.DownloadUrl = $"{baseUrl}/latest/{updateInfo.Package}";
                    }

                    DebugHelper.Log(DebugLevel.Info, "UpdateService", $"URL générée automatiquement : {updateInfo.DownloadUrl}", "GetLatestVersionAsync");
                }

                DebugHelper.Log(DebugLevel.Info, "UpdateService", $"✅ Mise à jour détectée : {updateInfo.Version} | {updateInfo.Package}", "GetLatestVersionAsync");

                return updateInfo;
            }
            catch (HttpRequestException ex)
            {
                DebugHelper.Log(DebugLevel.Error, "UpdateService", $"❌ Erreur réseau : {ex.Message}", "GetLatestVersionAsync");
                throw new UpdateException($"Problème de connexion au serveur : {ex.Message}", ex);
            }
            catch (JsonException ex)
            {
                DebugHelper.Log(DebugLevel.Error, "UpdateService", $"❌ JSON invalide : {ex.Message}", "GetLatestVersionAsync");
                throw new UpdateException("Format de réponse invalide du serveur", ex);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("UpdateService", ex, "❌ Erreur inattendue dans GetLatestVersionAsync");
                throw;
            }
        }

        /// <summary>
        /// Vérifie l'intégrité du fichier téléchargé via SHA256
        /// </summary>
        public async Task<bool> VerifyUpdateIntegrity(string downloadUrl, string expectedChecksum)
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "UpdateService", $"🔍 Vérification checksum pour: {downloadUrl}", "VerifyUpdateIntegrity");

                // Télécharger le fichier
                var fileBytes = await _httpClient.GetByteArrayAsync(downloadUrl);

                // Calculer le hash SHA256
                using var sha256 = System.Security.Cryptography.SHA256.Create();
                // The whole package is downloaded into memory before it is hashed.
                var hashBytes = sha256.ComputeHash(fileBytes);
                // BitConverter gives text like "AB-12-...", so the dashes are removed and the text
                // lowered to 64 hex characters for a plain string comparison.
                string actualChecksum = BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();

                // Comparer
                string expected = expectedChecksum.Replace("sha256:", "").Replace("SHA256:", "").ToLowerInvariant();
                // The expected value loses a "sha256:" or "SHA256:" prefix and is lowered, so
                // "SHA256:AB12..." compares equal to a computed "ab12...".
                bool isValid = actualChecksum == expected;

                // The log shows the first 16 characters of each value; an expected value shorter
                // than that throws here, and the method returns false.
                DebugHelper.Log(DebugLevel.Info, "UpdateService",
                    $"🔍 Checksum: {isValid} " +
                    $"(attendu: {expected.Substring(0, 16)}..., obtenu: {actualChecksum.Substring(0, 16)}...)",
                    "VerifyUpdateIntegrity");

                return isValid;
            }
            catch (Exception ex)
            {
                // Any exception, such as a failed download or a null expected checksum, is logged
                // and returned as false, the same result as a mismatch.
                DebugHelper.Log(DebugLevel.Error, "UpdateService",
                    $"❌ Erreur vérification checksum: {ex.Message}", "VerifyUpdateIntegrity");
                return false;
            }
        }
    }

    /// <summary>
    /// Carries update failures with a readable message; the two-argument form keeps the network or
    /// JSON cause as InnerException.
    /// </summary>
    public class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
        public UpdateException(string message, Exception innerException) : base(message, innerException) { }
    }
}
