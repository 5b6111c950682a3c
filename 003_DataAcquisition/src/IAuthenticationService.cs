#nullable enable

using System.Threading.Tasks;
using DataAcquisition.Services;

/// <summary>
/// Provides user authentication and session management for the data acquisition application.
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Authenticates a user with username/email and password.
    /// </summary>
    /// <param name="username">The username or email to authenticate.</param>
    /// <param name="password">The password to verify.</param>
    /// <param name="rememberMe">Whether to persist the authentication session.</param>
    /// <returns>An <see cref="AuthenticationResult"/> indicating success or failure with user details.</returns>
    Task<AuthenticationResult> AuthenticateAsync(string username, string password, bool rememberMe = true);

    /// <summary>
    /// Registers a new user account with the specified credentials.
    /// </summary>
    /// <param name="email">The email address for the new account.</param>
    /// <param name="username">The username for the new account.</param>
    /// <param name="password">The password for the new account.</param>
    /// <param name="title">The user's title or display name.</param>
    /// <returns>A <see cref="RegistrationResult"/> indicating success or failure with validation details.</returns>
    Task<RegistrationResult> RegisterAsync(string email, string username, string password, string title);

    /// <summary>
    /// Retrieves user information by username or email identifier.
    /// </summary>
    /// <param name="username">The username or email to look up.</param>
    /// <returns>The user's profile information if found; otherwise, null.</returns>
    User? GetUserByUsername(string username);

    /// <summary>
    /// Retrieves a user by their email address.
    /// </summary>
    /// <param name="email">The email address to search for.</param>
    /// <returns>The user with matching email if found; otherwise, null.</returns>
    User? GetUserByEmail(string email);

    /// <summary>
    /// Logs out the current user and clears the session.
    /// </summary>
    void Logout();

    /// <summary>
    /// Gets a value indicating whether a user is currently authenticated.
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Gets the login identifier (username or email) of the currently authenticated user.
    /// </summary>
    string? CurrentUser { get; }

    /// <summary>
    /// Gets the login identifier used for the last successful authentication.
    /// </summary>
    string LastUsedUsername { get; }

    /// <summary>
    /// Gets whether the previous authentication was saved for future auto-login.
    /// </summary>
    bool LastRememberMe { get; }

    /// <summary>
    /// Validates the specified password for the current user.
    /// </summary>
    /// <param name="password">The password to validate.</param>
    /// <returns>True if the password is valid; otherwise, false.</returns>
    Task<bool> ValidatePassword(string password);

    /// <summary>
    /// Enregistre ou efface la préférence "Se souvenir de moi" pour un identifiant donné,
    /// sans déconnecter ni changer le contexte de l'utilisateur courant.
    /// </summary>
    /// <param name="rememberMe">True pour persister l'identité du dernier utilisateur ; False pour effacer.</param>
    /// <param name="identifier">Login (username ou email) concerné par le chargement des préférences.</param>
    void SaveRememberMePreference(bool rememberMe, string identifier);
}
