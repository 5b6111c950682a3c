using DataAcquisition.Processing.Engine;

namespace DataAcquisition.Services.Rendering
{
    /// <summary>
    /// Interface pour les ViewModels qui peuvent recevoir et afficher des données traitées.
    /// Implémentée par ViewModels de graphiques qui nécessitent un rendu basé sur des données.
    ///
    /// Permet au pipeline de traitement central d'envoyer des snapshots à tous les ViewModels
    /// de manière uniforme et typée.
    /// </summary>
    public interface IRenderable
    {
        /// <summary>
        /// Identifiant unique de la fenêtre (pour logging et debugging)
        /// </summary>
        string ChartId { get; }

        /// <summary>
        /// Rendu à partir d'un snapshot de données traitées.
        /// Appelé depuis le thread de traitement en arrière-plan.
        ///
        /// Responsabilité: Traiter les données du snapshot selon l'algorithme spécifique du graphique
        /// (Analysis FFT, scope, polar, etc.) et mettre à jour l'UI via Dispatcher.
        ///
        /// CRITICAL THREADING NOTE:
        /// Cette méthode s'exécute sur le THREAD D'ARRIÈRE-PLAN du pipeline.
        /// L'implémentation DOIT utiliser le Dispatcher pour les mises à jour UI.
        /// Ne pas accéder directement aux propriétés UI - elles appartiendront au thread UI.
        /// </summary>
        /// <param name="snapshot">Données traitées avec métadonnées</param>
        void RenderFromSnapshot(ProcessedDataSnapshot snapshot);

        /// <summary>
        /// État du ViewModel: disposé (permet au pipeline de filtrer les ViewModels actifs)
        /// </summary>
        bool IsDisposed { get; }

        /// <summary>
        /// État de pause: true si le rendu est suspendu, false si actif
        /// </summary>
        bool IsPaused { get; }

        /// <summary>
        /// État de visibilité: true si l'utilisateur regarde cet onglet/fenêtre
        /// </summary>
        bool IsVisible { get; }

        /// <summary>
        /// Indique si ce chart est en pause due à un changement d'onglet.
        /// Analogue à IsSuspended pour les cas où la suppression est temporaire
        /// et liée à un changement de sélection d'onglet (pas une fenêtre détachée).
        ///
        /// PROBLÈME RÉSOLU:
        /// Quand l'utilisateur change d'onglet, le contenu est supprimé (pour économiser les UpdatePanels)
        /// Mais ce n'est PAS une suspension explicite, c'est juste le comportement du cycle de vie WPF.
        /// Cette propriété permet de distinguer:
        /// - Tab suspension (ici): Temporaire, liée aux changements d'onglet, on veut préserver l'activité
        /// - IsSuspended (autre)  : Explicite, liée aux fenêtres détachées, on arrête tout (CPU saving)
        ///
        /// UTILISATION:
        /// - Dans Suspend(): vérifier IsTabSuspended au lieu de faire _renderSuspended = true
        /// - Dans Resume(): vérifier IsTabSuspended au lieu de _renderSuspended = false
        ///
        /// CRUCIAL: Chaque ViewModel/Panel doit gérer SELON SES BESOINS et SA STRATÉGIE de surveillance:
        /// - RÉPONSE: Postpone le rendu si IsTabSuspended = true
        /// - HISTORIQUE: Continue le polling d'historique même pendant tab suspend
        /// - OBSERVATION: Décide selon chart importance + performance constraints
        /// </summary>
        bool IsTabSuspended { get; }
    }
}
