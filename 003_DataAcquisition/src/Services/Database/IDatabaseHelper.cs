using System.Data.SQLite;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.Database
{
    /// <summary>
    /// Service singleton pour la gestion thread-safe de la base de données SQLite
    /// Remplace DatabaseHelper statique pour l'architecture moderne
    /// </summary>
    public interface IDatabaseHelper
    {
        /// <summary>
        /// Run before the other members so that the schema exists.
        /// </summary>
        void InitializeDatabase();

        /// <summary>
        /// Hands out an SQLite connection; the caller uses it directly.
        /// </summary>
        SQLiteConnection GetConnection();

        /// <summary>
        /// Pass values as SQLiteParameter rather than building them into the query text.
        /// </summary>
        void ExecuteNonQuery(string query, params SQLiteParameter[] parameters);

        /// <summary>
        /// Returns the first column of the first row of the result.
        /// </summary>
        object ExecuteScalar(string query, params SQLiteParameter[] parameters);

    }
}
