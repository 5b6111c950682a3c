using System.Collections.Generic;

namespace DataAcquisition.Services.Titling
{
    /// <summary>
    /// Service centralisé pour la gestion des titres de graphiques.
    /// Gère la génération de titres uniques avec suffixes incrémentiels.
    /// </summary>
    public interface IChartTitleService
    {
        /// <summary>
        /// Génère un titre unique en ajoutant un suffixe incrémentiel si nécessaire.
        /// </summary>
        /// <param name="baseTitle">Titre de base (ex: "Analyse")</param>
        /// <param name="existingTitles">Collection des titres déjà utilisés</param>
        /// <returns>
        /// Titre unique (ex: "Analyse", "Analyse (2)", "Analyse (3)")
        /// </returns>
        /// <remarks>
        /// Algorithme:
        /// 1. Vérifier si baseTitle existe dans existingTitles
        /// 2. Si non → retourner baseTitle tel quel
        /// 3. Si oui → chercher suffixe libre (2, 3, 4, ...) jusqu'à 50 max
        /// 4. Format final: "{baseTitle} ({number})"
        ///
        /// Note: La limite de 50 essais est une sécurité pour éviter une boucle infinie.
        /// En pratique, un utilisateur n'aura jamais plus de 50 graphiques du même type.
        /// </remarks>
        string GenerateUniqueTitle(string baseTitle, IEnumerable<string> existingTitles);

        /// <summary>
        /// Extrait le titre de base d'un type de graphique.
        /// </summary>
        /// <param name="chartType">Type du graphique (Temporal, Analysis, XY, etc.)</param>
        /// <returns>
        /// Titre de base correspondant:
        /// - "Temporal" → "Temporel"
        /// - "Analysis" → "Analyse"
        /// - "XY" → "XY"
        /// - "3D" → "3D"
        /// - "Polar" → "Polaire"
        /// - "FIR" → "FIR"
        /// - "Bode" → Utiliser directement BodeTitleGeneratorService
        /// - Autre → "Graphique"
        /// </returns>
        string GetBaseTitle(string chartType);
    }
}
