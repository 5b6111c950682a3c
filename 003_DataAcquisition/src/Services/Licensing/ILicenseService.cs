using System.Collections.Generic;

namespace DataAcquisition.Services.Licensing
{
    /// <summary>
    /// Service de gestion des licences
    /// Gère le chargement, la validation et l'importation des licences
    /// </summary>
    public interface ILicenseService
    {
        /// <summary>
        /// Licence actuellement chargée (null si aucune licence)
        /// </summary>
        LicenseInfo? CurrentLicense { get; }

        /// <summary>
        /// Indique si l'application est licenciée (pas en mode trial gratuit)
        /// </summary>
        bool IsLicensed { get; }

        /// <summary>
        /// Indique si l'application est en période d'essai
        /// </summary>
        bool IsTrial { get; }

        /// <summary>
        /// Indique si la période d'essai/licence est expirée
        /// </summary>
        bool IsExpired { get; }

        /// <summary>
        /// Indique si on peut utiliser toutes les fonctionnalités
        /// (trial valide OU licence active)
        /// </summary>
        bool CanUseFullFeatures { get; }

        /// <summary>
        /// Indique si on peut démarrer une acquisition.
        /// Bloque uniquement quand l'essai est expiré (trial) ou quand une licence
        /// commerciale a été explicitement expirée (date passée).
        /// Ne bloque PAS pour l'absence de licence commerciale, feature ou app.
        /// </summary>
        bool CanStartAcquisition { get; }

        /// <summary>
        /// Message d'erreur bloquant le démarrage d'acquisition
        /// (vide si CanStartAcquisition = true)
        /// </summary>
        string AcquisitionBlockedReason { get; }

        /// <summary>
        /// Charge et valide la licence depuis le fichier
        /// </summary>
        /// <returns>Résultat de la validation</returns>
        LicenseValidationResult LoadAndValidateLicense();

        /// <summary>
        /// Importe un fichier licence depuis un chemin source
        /// </summary>
        /// <param name="sourceFilePath">Chemin du fichier licence à importer</param>
        /// <returns>Résultat de l'importation et de la validation</returns>
        LicenseValidationResult ImportLicenseFile(string sourceFilePath);

        /// <summary>
        /// Supprime la licence actuelle
        /// </summary>
        LicenseValidationResult RemoveLicense();

        /// <summary>
        /// Vérifie si une fonctionnalité spécifique est activée
        /// </summary>
        bool IsFeatureEnabled(string featureName);

        /// <summary>
        /// Vérifie si une application spécifique est activée
        /// </summary>
        bool IsApplicationEnabled(string appId);

        /// <summary>
        /// Obtient la liste des fonctionnalités activées par la licence
        /// </summary>
        List<string> GetEnabledFeatures();

        /// <summary>
        /// Obtient la liste des applications activées par la licence
        /// </summary>
        List<string> GetEnabledApplications();

        /// <summary>
        /// Obtient le message de blocage si une fonctionnalité n'est pas disponible
        /// </summary>
        string GetFeatureBlockedReason(string featureName);

        /// <summary>
        /// Obtient le nom d'affichage d'une feature (id → nom lisible)
        /// </summary>
        string GetFeatureDisplayName(string featureId);

        /// <summary>
        /// Obtient le hostname actuel de la machine
        /// </summary>
        string GetCurrentMachineId();
    }

    /// <summary>
    /// État de la licence
    /// </summary>
    public enum LicenseStatus
    {
        /// <summary>
        /// Licence invalide ou corrompue
        /// </summary>
        Invalid,

        /// <summary>
        /// Période d'essai gratuite
        /// </summary>
        Trial,

        /// <summary>
        /// Licence commerciale active
        /// </summary>
        Active,

        /// <summary>
        /// Licence expirée ou trial terminé
        /// </summary>
        Expired
    }
}
