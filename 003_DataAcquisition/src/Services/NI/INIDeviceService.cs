using System.Collections.Generic;
using NationalInstruments.DAQmx;

namespace DataAcquisition.Services.NI
{
    /// <summary>
    /// Service d'interaction avec le matériel National Instruments DAQmx.
    /// Gère la découverte des périphériques, le cycle de vie des tâches, et la configuration des canaux.
    /// </summary>
    public interface INIDeviceService
    {
        // ========== DEVICE OPERATIONS ==========

        List<string> GetAllDeviceNames();

        /// <summary>
        /// Obtient les informations détaillées d'un périphérique NI
        /// </summary>
        /// <param name="deviceName">Nom du périphérique</param>
        NIDeviceInfo GetDeviceInfo(string deviceName);

        /// <summary>
        /// Lance l'autocalibrage et auto-test d'un périphérique NI
        /// Journalise les détails complets dans les logs
        /// </summary>
        /// <param name="deviceName">Nom du périphérique à tester</param>
        /// <returns>Résultat de l'opération d'auto-test</returns>
        NIOperationResult SelfTestDevice(string deviceName);

        /// <summary>
        /// Réinitialise un périphérique NI vers son état d'usine
        /// </summary>
        /// <param name="deviceName">Nom du périphérique à réinitialiser</param>
        /// <returns>Résultat de l'opération de réinitialisation</returns>
        NIOperationResult ResetDevice(string deviceName);

        /// <summary>
        /// Valide les canaux de la tâche actuelle contre une liste de canaux attendus.
        /// Vérifie la correspondance des noms de canaux, le bon nombre, et l'intégrité de la configuration.
        /// </summary>
        /// <param name="taskName">Nom de la tâche à valider</param>
        /// <param name="expectedChannels">Liste des noms de canaux attendus</param>
        /// <returns>Résultat de la validation avec détails de chaque canal</returns>
        NIChannelValidationResult ValidateTaskChannels(string taskName, List<string> expectedChannels);

        // ========== TASK OPERATIONS ==========

        List<string> GetAllTaskNames();

        /// <summary>
        /// Obtient les informations sur tous les canaux dans une tâche
        /// </summary>
        /// <param name="taskName">Nom de la tâche</param>
        /// <returns>Liste des informations de canaux</returns>
        List<NIChannelInfo> GetTaskChannels(string taskName);

        /// <summary>
        /// Charge et configure une tâche pour l'acquisition.
        /// Definit le timeout adaptatif (10s) pour le matériel.
        /// </summary>
        /// <param name="taskName">Nom de la tâche à charger</param>
        /// <returns>Tâche prête pour l'acquisition</returns>
        Task LoadTaskForAcquisition(string taskName);

        /// <summary>
        /// Libère la tâche actuellement chargée et ses ressources
        /// </summary>
        void ReleaseCurrentTask();

        /// <summary>
        /// Obtient la tâche actuellement chargée
        /// </summary>
        Task? CurrentTask { get; }

        /// <summary>
        /// Obtient le nom de la tâche actuellement chargée
        /// </summary>
        string? CurrentTaskName { get; }

        /// <summary>
        /// Supprime une tâche DAQmx si elle existe
        /// </summary>
        /// <param name="taskName">Nom de la tâche à supprimer</param>
        /// <returns>Résultat de l'opération de suppression</returns>
        NIOperationResult DeleteTask(string taskName);

        /// <summary>
        /// Charge une tâche, ou retourne la tâche en cache si c'est la même.
        /// Plus efficace que LoadTaskForAcquisition() quand on veut juste les noms de canaux.
        /// </summary>
        /// <param name="taskName">Nom de la tâche à charger</param>
        /// <param name="forceReload">Force le rechargement même si c'est la tâche en cache</param>
        /// <returns>Tâche chargée ou null si échec</returns>
        Task? LoadOrReuseTask(string taskName, bool forceReload = false);

        /// <summary>
        /// Charge une tâche SANS logger les logs (pour preview rapide).
        /// Utile pour récupérer les noms de canaux en temps réel lors de la navigation.
        /// </summary>
        /// <param name="taskName">Nom de la tâche à charger</param>
        /// <param name="forceReload">Force le rechargement même si c'est la tâche en cache</param>
        /// <returns>Tâche chargée ou null si échec</returns>
        Task? LoadOrReuseTaskSilent(string taskName, bool forceReload = false);

        /// <summary>
        /// Obtient la liste des canaux physiques d'un périphérique
        /// </summary>
        /// <param name="deviceName">Nom du périphérique (ex: "Dev1")</param>
        /// <param name="channelType">Type de canaux (AI, AO, DI, DO, CI, CO)</param>
        /// <returns>Liste des noms de canaux physiques (ex: "ai0", "ai1", etc.)</returns>
        List<string> GetPhysicalChannels(string deviceName, NIChannelType channelType);

        /// <summary>
        /// Obtient l'unité d'un canal NI via AIChannel.ScaledUnit.
        /// METHODE LEGACY: ne gère pas les échelles personnalisées (voir NewIhm GetChannelUnitFormats).
        /// À terme, cette méthode devrait utiliser GetCustomScaleName/GetScaleUnits comme NewIhm.
        /// </summary>
        /// <param name="channel">Canal AI du device</param>
        /// <returns>Symbole de l'unité ou string.Empty</returns>
        string GetScaledUnit(AIChannel channel);

        /// <summary>
        /// Lit la description d'un canal physique depuis MAX.
        /// NI-DAQmx expose via DAQmxGetPhysicalChanDescription (attribute 8306).
        /// </summary>
        /// <param name="physicalChannel">Canal physique (ex: "Dev1/ai0")</param>
        /// <returns>Description ou null si échec</returns>
        string? GetPhysicalChannelDescription(string physicalChannel);

        /// <summary>
        /// Ecrit la description d'un canal physique dans MAX.
        /// Permet de synchroniser les noms entre DAQ Acquisition et MAX.
        /// </summary>
        /// <param name="physicalChannel">Canal physique (ex: "Dev1/ai0")</param>
        /// <param name="description">Description à écrire</param>
        /// <returns>True si succès</returns>
        bool SetPhysicalChannelDescription(string physicalChannel, string description);

        /// <summary>
        /// Récupère les noms de canaux d'une tâche DAQmx.
        /// Utilise LoadOrReuseTask en interne pour éviter les LoadTask inutiles.
        /// </summary>
        /// <param name="taskName">Nom de la tâche</param>
        /// <param name="forceReload">Force le rechargement</param>
        /// <returns>Liste des noms de canaux, ou liste vide si échec</returns>
        List<string> GetChannelNamesForTask(string taskName, bool forceReload = false);

        /// <summary>
        /// Récupère les noms de canaux d'une tâche SANS logger (pour preview rapide).
        /// Utilise LoadOrReuseTaskSilent en interne.
        /// Est appelé en temps réel lors de chaque sélection de tâche dans Electrical.
        /// </summary>
        /// <param name="taskName">Nom de la tâche</param>
        /// <param name="forceReload">Force le rechargement</param>
        /// <returns>Liste des noms de canaux, ou liste vide si échec</returns>
        List<string> GetChannelNamesForTaskSilent(string taskName, bool forceReload = false);

        /// <summary>
        /// Récupère les unités depuis une tâche DAQmx (bien plus efficace que de charger
        /// les canaux physiques individuellement). Les canaux de la tâche sont déjà configurés
        /// avec leur ScaledUnit correct.
        /// </summary>
        /// <param name="task">La tâche DAQmx déjà chargée</param>
        /// <returns>Dictionnaire mapping canal physique → unité</returns>
        Dictionary<string, string> GetChannelUnitsFromTask(Task task);

        /// <summary>
        /// Configure le timing de la tâche en respectant son mode (continu ou fini).
        /// Les modes continu AI/AO/UI/CO utilisent le niveau courant (page actuelle).
        ///
        /// EQUIVALENT DAQMX:
        /// - FINITE: DAQmx_Val_FiniteSamps + DAQmx_Val_Rising
        /// - CONTINUOUS: DAQmx_Val_ContSamps + DAQmx_Val_Rising
        /// </summary>
        /// <param name="task">La tâche dont on configure l'horloge</param>
        /// <param name="samplesPerChannel">Nombre d'échantillons par canal</param>
        /// <param name="numberOfChannels">Nombre de canaux dans la tâche</param>
        /// <param name="sampleRate">Fréquence d'échantillonnage</param>
        /// <param name="clockSource">Source d'horloge ("" pour OnboardClock)</param>
        void ConfigureTaskClock(Task task, int samplesPerChannel, int numberOfChannels,
            double sampleRate, string clockSource = "");

        /// <summary>
        /// Convertit une exception NI DaqException en message utilisateur lisible.
        /// Gère les erreurs courantes: tâche non trouvée, canaux déconne, etc.
        /// </summary>
        /// <param name="daqEx">L'exception NI DAQmx</param>
        /// <returns>Message d'erreur convivial pour l'utilisateur</returns>
        string GetUserFriendlyDaqError(DaqException daqEx);

        /// <summary>
        /// Creates a DAQmx task from the request and saves it so it can later be loaded by name;
        /// failures come back in the result rather than as exceptions.
        /// </summary>
        NIOperationResult CreateAndSaveTask(NITaskCreationRequest request);
    }

    /// <summary>
    /// Type de canal physique NI
    /// </summary>
    public enum NIChannelType
    {
        /// <summary>
        /// Maps to the AI physical channels; the order of these members follows the AI, AO, DI, DO,
        /// CI, CO list given for GetPhysicalChannels.
        /// </summary>
        AnalogInput,
        /// <summary>
        /// Analog output physical channels.
        /// </summary>
        AnalogOutput,
        /// <summary>
        /// Digital input lines.
        /// </summary>
        DigitalInput,
        /// <summary>
        /// Digital output lines.
        /// </summary>
        DigitalOutput,
        /// <summary>
        /// Counter input channels.
        /// </summary>
        CounterInput,
        /// <summary>
        /// Counter output channels.
        /// </summary>
        CounterOutput
    }
}
