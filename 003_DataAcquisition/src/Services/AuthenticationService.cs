/*
 * Local sign-in and sign-up against a SQLite Users table, with passwords stored as Base64 SHA-256
 * hashes and a remember-me record kept in UserSettings. A successful AuthenticateAsync sets the
 * in-memory user name and a three-part HMAC-signed token. With remember-me on, the token is
 * written to auth.token in the app-data folder, and on the next start the constructor's LoadToken
 * restores the session if the signature checks out. IsAuthenticated and CurrentUser reflect only
 * this in-memory state, and Logout clears it together with the token file. Each database call
 * opens its own connection from IDatabaseHelper, and most lookups swallow errors and return false,
 * an empty string or null.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Data;
using System.Security.Cryptography;
using System.Data.SQLite;
using System.Windows;
using System.IO;
using DataAcquisition.Services.Database;
using System.Data.Common;


namespace DataAcquisition.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        private readonly IDatabaseHelper _databaseHelper;
        /// <summary>
        /// Non-null only after a successful login or a verified token load. AuthenticateAsync and
        /// LoadToken are the only places that set it, and IsAuthenticated depends on nothing else.
        /// </summary>
        private string _authToken;
        /// <summary>
        /// Holds the user name from the last login or from the loaded token payload.
        /// ValidatePassword looks up the stored hash by this name.
        /// </summary>
        private string _currentUserIdentifier;
        private readonly string _tokenPath;

        public bool IsAuthenticated => !string.IsNullOrEmpty(_authToken);
        public string CurrentUser => _currentUserIdentifier;
        /// <summary>
        /// COALESCE takes the newest non-empty LastUsedUsername, falls back to the newest non-empty
        /// LastUsedEmail, and otherwise returns an empty string. The two subqueries may pick
        /// different rows, and any database error also yields an empty string.
        /// </summary>
        public string LastUsedUsername
        {
            get
            {
                try
                {
                    using (var connection = _databaseHelper.GetConnection())
                    {
                        connection.Open();

                        // Requête qui cherche d'abord le dernier nom d'utilisateur, puis l'email si pas trouvé
                        using (var cmd = new SQLiteCommand(@"
                        SELECT COALESCE(
                            (SELECT LastUsedUsername FROM UserSettings WHERE LastUsedUsername IS NOT NULL AND LastUsedUsername != '' ORDER BY Id DESC LIMIT 1),
                            (SELECT LastUsedEmail FROM UserSettings WHERE LastUsedEmail IS NOT NULL AND LastUsedEmail != '' ORDER BY Id DESC LIMIT 1),
                            ''
                        )", connection))
                        {
                            var result = cmd.ExecuteScalar();
                            // The trailing '' in COALESCE normally makes the scalar a string, but
                            // a missing result is still mapped to empty here.
                            if (result == null || result == DBNull.Value)
                            {
                                return string.Empty;
                            }

                            return result.ToString() ?? string.Empty;
                        }
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Construction touches the file system. It creates the DataAcquisition folder under
        /// ApplicationData if needed, then loads any saved token, which can also create auth.key.
        /// Errors from creating the folder or reading the token file propagate out of the
        /// constructor.
        /// </summary>
        public AuthenticationService(IDatabaseHelper databaseHelper)
        {
            _databaseHelper = databaseHelper;
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DataAcquisition"
            );

            if (!Directory.Exists(appDataPath))
            {
                Directory.CreateDirectory(appDataPath);
            }

            // _tokenPath must be set before LoadToken runs, because ComputeSignature derives the
            // key file's folder from it.
            _tokenPath = Path.Combine(appDataPath, "auth.token");
            LoadToken();
        }

        /// <summary>
        /// Reads RememberMe from the highest-Id UserSettings row only. No row, a NULL value or any
        /// database error all give false.
        /// </summary>
        public bool LastRememberMe
        {
            get
            {
                try
                {
                    using (var connection = _databaseHelper.GetConnection())
                    {
                        connection.Open();

                        // S'assurer que l'état est vérifié depuis la base de données
                        using (var cmd = new SQLiteCommand("SELECT RememberMe FROM UserSettings ORDER BY Id DESC LIMIT 1", connection))
                        {
                            var result = cmd.ExecuteScalar();
                            return result != null && result != DBNull.Value && Convert.ToBoolean(result);
                        }
                    }
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
        }

        public async Task<AuthenticationResult> AuthenticateAsync(string username, string password, bool rememberMe = true)
        {
            // Every attempt, successful or not, waits half a second first. This is the method's
            // only await, so the database work after it runs synchronously.
            await Task.Delay(500);

            try
            {
                if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                {
                    return new AuthenticationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Username and password are required."
                    };
                }

                // Vérifier d'abord si l'utilisateur existe
                User user = GetUserByUsername(username);
                // GetUserByUsername also returns null on a database error, so such an error is
                // reported to the caller as "Username not found."
                if (user == null || user.Id == 0)
                {
                    return new AuthenticationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Username not found."
                    };
                }

                // The password is hashed to the same Base64 SHA-256 form that RegisterAsync
                // stored, so the two strings can be compared directly.
                string passwordHash = ComputeHash(password);
                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();

                    using (var cmd = new SQLiteCommand(
                        "SELECT PasswordHash FROM Users WHERE Username = @Username",
                        connection))
                    {
                        cmd.Parameters.AddWithValue("@Username", username);

                        // A second query for the same row, needed because GetUserByUsername does
                        // not select PasswordHash.
                        var result = cmd.ExecuteScalar();
                        if (result == null || result == DBNull.Value)
                        {
                            return new AuthenticationResult
                            {
                                IsSuccess = false,
                                ErrorMessage = "User not found."
                            };
                        }

                        // Ordinal string equality, so every character of the 44-character Base64
                        // hash must match.
                        if (result.ToString() == passwordHash)
                        {
                            // Mettre à jour la dernière connexion
                            using (var updateCmd = new SQLiteCommand(
                                "UPDATE Users SET LastLogin = @LastLogin WHERE Username = @Username",
                                connection))
                            {
                                // The update stores local time. The User returned below still
                                // carries the LastLogin value read before this update.
                                updateCmd.Parameters.AddWithValue("@LastLogin", DateTime.Now);
                                updateCmd.Parameters.AddWithValue("@Username", username);
                                updateCmd.ExecuteNonQuery();
                            }

                            // Sauvegarder les informations de connexion si "Remember Me" est coché
                            if (rememberMe)
                            {
                                // Remember-me on writes the name into the newest UserSettings row,
                                // or inserts a row if none exists. Off sets LastUsedUsername to
                                // NULL and RememberMe to 0 on every row.
                                SaveLastUsedUsername(username, rememberMe);
                            }
                            else
                            {
                                // Effacer les informations de connexion si "Remember Me" n'est pas coché
                                ClearLastUsedUsername();
                            }

                            // The user name is set before the token is generated, and a token is
                            // created on every success but saved only when remembering. Otherwise
                            // any older token file is deleted, so a previously remembered session
                            // is not restored on the next start.
                            _currentUserIdentifier = username;
                            _authToken = GenerateToken(username);
                            if (rememberMe)
                            {
                                SaveToken();
                            }
                            else if (File.Exists(_tokenPath))
                            {
                                File.Delete(_tokenPath);
                            }

                            return new AuthenticationResult
                            {
                                IsSuccess = true,
                                User = user
                            };
                        }

                        return new AuthenticationResult
                        {
                            IsSuccess = false,
                            ErrorMessage = "Incorrect password."
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including token or key file I/O, becomes a failed result carrying
                // the exception message instead of propagating.
                return new AuthenticationResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Error: {ex.Message}"
                };
            }
        }

        // Méthode pour effacer les informations de connexion
        private void ClearLastUsedUsername()
        {
            // Updates every UserSettings row rather than only the newest, and leaves LastUsedEmail
            // as it is. When the table is empty nothing is inserted, and all errors are ignored.
            try
            {
                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();

                    // Vérifier si un enregistrement existe déjà
                    bool recordExists = false;
                    using (var checkCmd = new SQLiteCommand(
                        "SELECT COUNT(*) FROM UserSettings",
                        connection))
                    {
                        recordExists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                    }

                    if (recordExists)
                    {
                        using (var updateCmd = new SQLiteCommand(@"
                        UPDATE UserSettings
                        SET LastUsedUsername = NULL,
                            RememberMe = 0", connection))
                        {
                            updateCmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Checks run in this order: email and password present, username present, email format,
        /// username free, email free. The first failure is returned. The uniqueness helpers return
        /// false on database errors, so such an error does not stop the insert. Registration does
        /// not set a token, so the user is not authenticated afterwards.
        /// </summary>
        public async Task<RegistrationResult> RegisterAsync(string email, string username, string password, string title)
        {
            await Task.Delay(500);

            try
            {
                // Vérification des champs obligatoires
                if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
                {
                    return new RegistrationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Email and password are required."
                    };
                }

                if (string.IsNullOrEmpty(username))
                {
                    return new RegistrationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Username is required."
                    };
                }

                // Validation email
                if (!IsValidEmail(email))
                {
                    return new RegistrationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "Please enter a valid email address."
                    };
                }

                // Vérification d'existence de l'utilisateur
                if (UsernameExists(username))
                {
                    return new RegistrationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "This username is already in use."
                    };
                }


                if (EmailExists(email))
                {
                    return new RegistrationResult
                    {
                        IsSuccess = false,
                        ErrorMessage = "This email is already in use."
                    };
                }


                // Hashage du mot de passe
                string passwordHash = ComputeHash(password);

                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();

                    // Insérer l'utilisateur dans la base de données
                    using (var cmd = new SQLiteCommand(@"
                INSERT INTO Users (Email, Username, PasswordHash, Title, LastLogin, CreatedAt)
                VALUES (@Email, @Username, @PasswordHash, @Title, @LastLogin, @CreatedAt)",
                      connection))
                    {
                        cmd.Parameters.AddWithValue("@Email", email);
                        cmd.Parameters.AddWithValue("@Username", username);
                        cmd.Parameters.AddWithValue("@PasswordHash", passwordHash);
                        cmd.Parameters.AddWithValue("@Title", title ?? string.Empty);
                        // LastLogin is filled at creation, so a new account carries a login time
                        // before its first sign-in.
                        cmd.Parameters.AddWithValue("@LastLogin", DateTime.Now);
                        cmd.Parameters.AddWithValue("@CreatedAt", DateTime.Now);

                        cmd.ExecuteNonQuery();
                    }

                    // Récupérer l'ID de l'utilisateur qui vient d'être créé
                    using (var cmd = new SQLiteCommand(
                        "SELECT last_insert_rowid()",
                        connection))
                    {
                        // last_insert_rowid is tracked per connection, so it only gives the new Id
                        // because it runs on the same connection as the INSERT.
                        var result = cmd.ExecuteScalar();
                        if (result == null || result == DBNull.Value)
                        {
                            return new RegistrationResult
                            {
                                IsSuccess = false,
                                ErrorMessage = "Error while creating user."
                            };
                        }

                        // Convert.ToInt32 throws for an Id beyond int range, and the catch below
                        // turns that into a registration error. A successful registration also
                        // stores the new name with remember-me switched on, whatever the caller
                        // intends.
                        int userId = Convert.ToInt32(result);

                        // Créer l'objet utilisateur
                        var newUser = new User
                        {
                            Id = userId,
                            Email = email,
                            Username = username,
                            Title = title ?? string.Empty,
                            LastLogin = DateTime.Now,
                            CreatedAt = DateTime.Now
                        };

                        //On sauvegarde directement le nom d'utilisateur comme "dernier utilisé" pour la prochaine fois
                        SaveLastUsedUsername(username, true); // Sauvegarder aussi l'état "Remember me"

                        return new RegistrationResult
                        {
                            IsSuccess = true,
                            User = newUser
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                return new RegistrationResult
                {
                    IsSuccess = false,
                    ErrorMessage = $"Registration error: {ex.Message}"
                };
            }
        }


        /// <summary>
        /// Returns false on a database error, which the caller reads as "email not taken".
        /// </summary>
        private bool EmailExists(string email)
        {
            try
            {
                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();
                    using (var cmd = new SQLiteCommand(
                        "SELECT COUNT(*) FROM Users WHERE Email = @Email",
                        connection))
                    {
                        cmd.Parameters.AddWithValue("@Email", email);
                        int count = Convert.ToInt32(cmd.ExecuteScalar());
                        return count > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// As with EmailExists, a database error returns false and reads as "username not taken".
        /// </summary>
        private bool UsernameExists(string username)
        {
            try
            {
                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();
                    using (var cmd = new SQLiteCommand(
                        "SELECT COUNT(*) FROM Users WHERE Username = @Username",
                        connection))
                    {
                        cmd.Parameters.AddWithValue("@Username", username);
                        int count = Convert.ToInt32(cmd.ExecuteScalar());
                        return count > 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        private bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return false;
            }

            try
            {
                string pattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
                Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                return regex.IsMatch(email);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a User built from the first matching row, or null when there is no match or on
        /// any error. NULL columns become 0, empty strings or DateTime.MinValue.
        /// </summary>
        public User GetUserByEmail(string email)
        {
            try
            {
                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();

                    using (var cmd = new SQLiteCommand(
                         "SELECT Id, Email, Username, Title, LastLogin, CreatedAt FROM Users WHERE Email = @Email",
                     connection))
                    {
                        cmd.Parameters.AddWithValue("@Email", email);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Utiliser GetOrdinal pour une meilleure sécurité
                                int idOrdinal = reader.GetOrdinal("Id");
                                int emailOrdinal = reader.GetOrdinal("Email");
                                int usernameOrdinal = reader.GetOrdinal("Username");
                                int titleOrdinal = reader.GetOrdinal("Title");
                                int lastLoginOrdinal = reader.GetOrdinal("LastLogin");
                                int createdAtOrdinal = reader.GetOrdinal("CreatedAt");

                                return new User
                                {
                                    Id = reader.IsDBNull(idOrdinal) ? 0 : reader.GetInt32(idOrdinal),
                                    Email = reader.IsDBNull(emailOrdinal) ? string.Empty : reader.GetString(emailOrdinal),
                                    Username = reader.IsDBNull(usernameOrdinal) ? string.Empty : reader.GetString(usernameOrdinal),
                                    Title = reader.IsDBNull(titleOrdinal) ? string.Empty : reader.GetString(titleOrdinal),
                                    LastLogin = reader.IsDBNull(lastLoginOrdinal) ? DateTime.MinValue :
                                    reader.GetDateTime(lastLoginOrdinal),
                                    CreatedAt = reader.IsDBNull(createdAtOrdinal) ? DateTime.MinValue :
                                    reader.GetDateTime(createdAtOrdinal)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Gestion silencieuse
            }

            return null;
        }

        /// <summary>
        /// Same column mapping as GetUserByEmail, keyed on Username. AuthenticateAsync relies on
        /// the null or zero Id it gives for a missing user.
        /// </summary>
        public User GetUserByUsername(string username)
        {
            try
            {
                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();

                    using (var cmd = new SQLiteCommand(
                        "SELECT Id, Email, Username, Title, LastLogin, CreatedAt FROM Users WHERE Username = @Username",
                        connection))
                    {
                        cmd.Parameters.AddWithValue("@Username", username);

                        using (var reader = cmd.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // Utiliser GetOrdinal pour plus de sécurité
                                int idOrdinal = reader.GetOrdinal("Id");
                                int emailOrdinal = reader.GetOrdinal("Email");
                                int usernameOrdinal = reader.GetOrdinal("Username");
                                int titleOrdinal = reader.GetOrdinal("Title");
                                int lastLoginOrdinal = reader.GetOrdinal("LastLogin");
                                int createdAtOrdinal = reader.GetOrdinal("CreatedAt");

                                return new User
                                {
                                    Id = reader.IsDBNull(idOrdinal) ? 0 : reader.GetInt32(idOrdinal),
                                    Email = reader.IsDBNull(emailOrdinal) ? string.Empty : reader.GetString(emailOrdinal),
                                    Username = reader.IsDBNull(usernameOrdinal) ? string.Empty : reader.GetString(usernameOrdinal),
                                    Title = reader.IsDBNull(titleOrdinal) ? string.Empty : reader.GetString(titleOrdinal),
                                    LastLogin = reader.IsDBNull(lastLoginOrdinal) ? DateTime.MinValue :
                                    reader.GetDateTime(lastLoginOrdinal),
                                    CreatedAt = reader.IsDBNull(createdAtOrdinal) ? DateTime.MinValue :
                                    reader.GetDateTime(createdAtOrdinal)
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Gestion silencieuse
            }

            return null;
        }


        /// <summary>
        /// Clears the session and deletes auth.token but leaves auth.key and UserSettings
        /// untouched, so LastUsedUsername still offers the remembered name.
        /// </summary>
        public void Logout()
        {
            _authToken = null;
            _currentUserIdentifier = null;
            if (File.Exists(_tokenPath))
            {
                File.Delete(_tokenPath);
            }
        }

        /// <summary>
        /// When any settings row exists, only the one with the highest Id is updated, and its
        /// LastUsedEmail is cleared so LastUsedUsername no longer falls back to it. Otherwise a new
        /// row is inserted. Errors are swallowed.
        /// </summary>
        private void SaveLastUsedUsername(string username, bool rememberMe)
        {
            try
            {
                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();

                    // Vérifier si un enregistrement existe déjà
                    bool recordExists = false;
                    using (var checkCmd = new SQLiteCommand(
                        "SELECT COUNT(*) FROM UserSettings",
                        connection))
                    {
                        recordExists = Convert.ToInt32(checkCmd.ExecuteScalar()) > 0;
                    }

                    if (recordExists)
                    {
                        // Mettre à jour l'enregistrement existant
                        using (var cmd = new SQLiteCommand(@"
                        UPDATE UserSettings
                        SET LastUsedUsername = @LastUsedUsername,
                            RememberMe = @RememberMe,
                            LastUsedEmail = NULL  -- Nettoyer l'ancien champ
                        WHERE Id = (SELECT Id FROM UserSettings ORDER BY Id DESC LIMIT 1)",
                        connection))
                        {
                            cmd.Parameters.AddWithValue("@LastUsedUsername", username);
                            cmd.Parameters.AddWithValue("@RememberMe", rememberMe);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    else
                    {
                        // Insérer un nouvel enregistrement
                        using (var cmd = new SQLiteCommand(@"
                        INSERT INTO UserSettings (LastUsedUsername, RememberMe)
                        VALUES (@LastUsedUsername, @RememberMe)",
                        connection))
                        {
                            cmd.Parameters.AddWithValue("@LastUsedUsername", username);
                            cmd.Parameters.AddWithValue("@RememberMe", rememberMe);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Gérer l'erreur silencieusement
            }
        }

        /// <summary>
        /// A blank identifier is ignored entirely, even when rememberMe is false. A false value
        /// clears every row whichever identifier was passed.
        /// </summary>
        public void SaveRememberMePreference(bool rememberMe, string identifier)
        {
            // Ne rien faire si aucun identifiant n'est fourni
            if (string.IsNullOrWhiteSpace(identifier))
                return;

            // Traiter comme un nom d'utilisateur
            if (rememberMe)
            {
                // Si la case est cochée, enregistrer l'identifiant
                SaveLastUsedUsername(identifier, true);
            }
            else
            {
                // Si la case n'est pas cochée et qu'on a un identifiant, l'effacer
                ClearLastUsedUsername();
            }
        }


        /// <summary>
        /// Deterministic: the 32-byte SHA-256 digest always encodes to a 44-character Base64
        /// string. A null input throws from Encoding.GetBytes.
        /// </summary>
        private string ComputeHash(string input)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
                return Convert.ToBase64String(hashBytes);
            }
        }

        /// <summary>
        /// JWT-shaped, but the header and payload use standard Base64, not Base64Url. The payload
        /// holds the user name and an exp value seven days ahead in Unix seconds.
        /// </summary>
        private string GenerateToken(string username)
        {
            string header = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            string payload = Convert.ToBase64String(
                Encoding.UTF8.GetBytes(
                    $"{{\"username\":\"{username}\",\"exp\":{DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds()}}}"
                )
            );
            // The signature covers the exact "header.payload" text, which LoadToken rebuilds from
            // the first two dot-separated parts.
            string signature = ComputeSignature($"{header}.{payload}");
            return $"{header}.{payload}.{signature}";
        }

        /// <summary>
        /// HMAC-SHA256 of the token's header and payload, keyed with a random key that is made on
        /// first use and kept beside the token, so a token file this program did not sign is
        /// refused on load.
        /// </summary>
        private string ComputeSignature(string input)
        {
            // The key lives beside auth.token. If it is deleted, a new 32-byte key is generated,
            // and every previously saved token then fails verification.
            string keyPath = Path.Combine(Path.GetDirectoryName(_tokenPath), "auth.key");
            if (!File.Exists(keyPath))
            {
                File.WriteAllBytes(keyPath, RandomNumberGenerator.GetBytes(32));
            }

            using (var hmac = new HMACSHA256(File.ReadAllBytes(keyPath)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(input)));
            }
        }

        /// <summary>
        /// Overwrites auth.token with the raw token text, and does nothing while no token is held.
        /// </summary>
        private void SaveToken()
        {
            if (!string.IsNullOrEmpty(_authToken))
            {
                File.WriteAllText(_tokenPath, _authToken);
            }
        }

        /// <summary>
        /// Steps: read and trim the file, drop a blank token, require exactly three dot-separated
        /// parts, verify the signature, then decode the payload and pull out the user name. Any
        /// failed step leaves _authToken null, so the user is not authenticated.
        /// </summary>
        private void LoadToken()
        {
            if (File.Exists(_tokenPath))
            {
                _authToken = File.ReadAllText(_tokenPath).Trim();

                if (string.IsNullOrWhiteSpace(_authToken))
                {
                    _authToken = null;
                    return;
                }

                try
                {
                    string[] tokenParts = _authToken.Split('.');
                    // FixedTimeEquals returns false for inputs of different lengths, so a
                    // truncated signature fails the check rather than throwing.
                    if (tokenParts.Length == 3 && CryptographicOperations.FixedTimeEquals(
                            Encoding.UTF8.GetBytes(ComputeSignature($"{tokenParts[0]}.{tokenParts[1]}")),
                            Encoding.UTF8.GetBytes(tokenParts[2])))
                    {
                        // Obtenir la partie payload
                        string payloadBase64 = ConvertBase64UrlToBase64(tokenParts[1]);
                        // GenerateToken wrote the payload in padded standard Base64, so the
                        // conversion leaves it unchanged: its length is already a multiple of four
                        // and no padding is added.
                        string decodedPayload = Encoding.UTF8.GetString(Convert.FromBase64String(payloadBase64));

                        // Extraire seulement l'username pour l'identification
                        _currentUserIdentifier = ExtractUsernameFromPayload(decodedPayload);

                        // Si l'extraction échoue, invalider le token
                        if (string.IsNullOrEmpty(_currentUserIdentifier))
                        {
                            _authToken = null;
                        }
                    }
                    else
                    {
                        _authToken = null;
                    }
                }
                catch (Exception ex)
                {
                    _authToken = null;
                }
            }
        }

        // Méthode utilitaire pour convertir Base64Url en Base64
        private static string ConvertBase64UrlToBase64(string base64Url)
        {
            // Remplacer - par + et _ par /
            string base64 = base64Url.Replace('-', '+').Replace('_', '/');

            // Rajouter le padding si nécessaire
            switch (base64.Length % 4)
            {
                // For example, a 22-character segment gets "==" and a 23-character one gets "=". A
                // 21-character one cannot be valid Base64 and throws, which LoadToken's catch
                // turns into a rejected token.
                case 2: base64 += "=="; break;
                case 3: base64 += "="; break;
                case 1: throw new FormatException("Longueur Base64 invalide");
            }

            return base64;
        }

        // Extraire l'username du payload pour éviter de désérialiser complètement
        private static string ExtractUsernameFromPayload(string payload)
        {
            // Plain text search rather than JSON parsing. It takes the characters between
            // "username":" and the next quote, then tries "sub" the same way, and returns null if
            // neither gives a value. For example, {"username":"op1","exp":1} yields "op1".
            try
            {
                // Chercher l'username dans une approche simple
                string usernameKey = "\"username\":\"";
                int startIndex = payload.IndexOf(usernameKey);

                if (startIndex >= 0)
                {
                    startIndex += usernameKey.Length;
                    int endIndex = payload.IndexOf("\"", startIndex);

                    // Requiring endIndex > startIndex rejects an empty value such as "username":""
                    // and falls through to the "sub" search.
                    if (endIndex > startIndex)
                    {
                        return payload.Substring(startIndex, endIndex - startIndex);
                    }
                }

                // Alternativement, chercher dans un format plus standard
                string subKey = "\"sub\":\"";
                int subStart = payload.IndexOf(subKey);

                if (subStart >= 0)
                {
                    subStart += subKey.Length;
                    int subEnd = payload.IndexOf("\"", subStart);

                    if (subEnd > subStart)
                    {
                        return payload.Substring(subStart, subEnd - subStart);
                    }
                }

                return null;
            }
            // IGNORE invalide payloads
            catch
            {
                return null;
            }
        }
        public Task<bool> ValidatePassword(string password)
        {
            // Runs on the thread pool. Database exceptions are not caught here and fault the
            // returned task, and a null password throws inside ComputeHash.
            return Task.Run(() =>
            {
                if (!IsAuthenticated)
                    return false;

                string passwordHash = ComputeHash(password);
                using (var connection = _databaseHelper.GetConnection())
                {
                    connection.Open();

                    using (var cmd = new SQLiteCommand(
                        "SELECT PasswordHash FROM Users WHERE Username = @Username",
                        connection))
                    {
                        // Checks against CurrentUser, which after a token load comes from the
                        // payload rather than from a fresh login.
                        cmd.Parameters.AddWithValue("@Username", CurrentUser);

                        var result = cmd.ExecuteScalar();
                        if (result == null || result == DBNull.Value)
                            return false;

                        return result.ToString() == passwordHash;
                        
                    }
                }
            });
        }
    }
}
