/*
 * Wraps one SQLite file whose connection string is built once in the constructor; every query
 * opens its own connection and releases it on return, so nothing stays open between calls.
 * InitializeDatabase must run before the login tables are read, and running it again is harmless
 * since it only creates missing tables.
 */
using System;
using System.Data.SQLite;
using System.IO;

namespace DataAcquisition.Services.Database
{
    /// <summary>
    /// The program's SQLite database (DataAcquisition.db in the application's data folder) and the
    /// login tables that AuthenticationService reads and writes.
    /// </summary>
    public class DatabaseHelper : IDatabaseHelper
    {
        private readonly string _connectionString;

        public DatabaseHelper(string dataFolder = null)
        {
            // Defaults to a folder under the user's roaming application data; CreateDirectory does
            // nothing when the folder already exists.
            dataFolder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DataAcquisition");
            Directory.CreateDirectory(dataFolder);
            // The builder formats the path into a valid connection string, whatever characters it
            // contains.
            _connectionString = new SQLiteConnectionStringBuilder { DataSource = Path.Combine(dataFolder, "DataAcquisition.db") }.ConnectionString;
        }

        /// <summary>Creates the Users and UserSettings tables when they are absent.</summary>
        public void InitializeDatabase()
        {
            // Both statements run as one command; IF NOT EXISTS leaves existing tables and their
            // rows untouched, even when their columns differ from these.
            ExecuteNonQuery(@"
                CREATE TABLE IF NOT EXISTS Users (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Email TEXT NOT NULL UNIQUE,
                    Username TEXT NOT NULL UNIQUE,
                    PasswordHash TEXT NOT NULL,
                    Title TEXT,
                    LastLogin DATETIME,
                    CreatedAt DATETIME NOT NULL);
                CREATE TABLE IF NOT EXISTS UserSettings (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    LastUsedUsername TEXT,
                    LastUsedEmail TEXT,
                    RememberMe BOOLEAN NOT NULL DEFAULT 0);");
        }

        /// <summary>A new connection, not yet open: the caller opens and disposes it.</summary>
        public SQLiteConnection GetConnection() => new SQLiteConnection(_connectionString);

        public void ExecuteNonQuery(string query, params SQLiteParameter[] parameters)
        {
            using var connection = GetConnection();
            connection.Open();
            using var command = new SQLiteCommand(query, connection);
            // Parameters are added as given; with none passed, params supplies an empty array.
            command.Parameters.AddRange(parameters);
            command.ExecuteNonQuery();
        }

        public object ExecuteScalar(string query, params SQLiteParameter[] parameters)
        {
            using var connection = GetConnection();
            connection.Open();
            using var command = new SQLiteCommand(query, connection);
            command.Parameters.AddRange(parameters);
            // Gives the first column of the first row, or null when the query returns no rows.
            return command.ExecuteScalar();
        }
    }
}
