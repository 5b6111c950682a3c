/*
 * Checks AuthenticationService over a SQLite database in a temporary folder: registration and its
 * refusals, sign-in by username and password, and the remember-me state kept between starts. Each
 * call to OpenService opens and initializes the database and builds a new service. A second call
 * over the same folder therefore behaves like the next application start.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DataAcquisition.Services;
using DataAcquisition.Services.Database;
using Xunit;

namespace DataAcquisition.Tests.Login
{
    /// <summary>Registration, sign-in and remember-me through AuthenticationService on the SQLite database.</summary>
    public class AuthenticationServiceTests
    {
        private static AuthenticationService OpenService(TempFolder folder)
        {
            var database = new DatabaseHelper(folder.Path);
            database.InitializeDatabase();
            return new AuthenticationService(database);
        }

        [Fact]
        public async Task RegisteredUser_SignsInWithItsPasswordOnly()
        {
            using var folder = new TempFolder();
            var auth = OpenService(folder);
            // The arguments are email, username, password and a fourth value; sign-in below uses
            // the username, not the email.
            var registered = await auth.RegisterAsync("ana@bench.example", "ana", "s3cret!", "Engineer");
            Assert.True(registered.IsSuccess, registered.ErrorMessage);

            var signedIn = await auth.AuthenticateAsync("ana", "s3cret!", false);
            Assert.True(signedIn.IsSuccess, signedIn.ErrorMessage);
            Assert.Equal("ana@bench.example", signedIn.User.Email);
            Assert.True(auth.IsAuthenticated);

            var wrongPassword = await auth.AuthenticateAsync("ana", "guess", false);
            Assert.False(wrongPassword.IsSuccess);
            Assert.Equal("Incorrect password.", wrongPassword.ErrorMessage);
            var unknown = await auth.AuthenticateAsync("bob", "s3cret!", false);
            Assert.False(unknown.IsSuccess);
            Assert.Equal("Username not found.", unknown.ErrorMessage);
            // An empty password gets the missing-details message, not the wrong-password one.
            var empty = await auth.AuthenticateAsync("ana", "", false);
            Assert.Equal("Username and password are required.", empty.ErrorMessage);
        }

        [Theory]
        [InlineData("other@bench.example", "ana", "This username is already in use.")]
        [InlineData("ana@bench.example", "other", "This email is already in use.")]
        [InlineData("not-an-address", "other", "Please enter a valid email address.")]
        [InlineData("other@bench.example", "", "Username is required.")]
        public async Task Register_RefusesTakenOrMissingDetails(string email, string username, string error)
        {
            using var folder = new TempFolder();
            var auth = OpenService(folder);
            Assert.True((await auth.RegisterAsync("ana@bench.example", "ana", "s3cret!", "")).IsSuccess);

            var result = await auth.RegisterAsync(email, username, "pw", "");

            Assert.False(result.IsSuccess);
            Assert.Equal(error, result.ErrorMessage);
        }

        [Fact]
        public async Task RememberMe_KeepsTheLastUserNameForTheNextStart()
        {
            using var folder = new TempFolder();
            var auth = OpenService(folder);
            await auth.RegisterAsync("ana@bench.example", "ana", "s3cret!", "");

            // Signing in with remember-me set stores the username and a signed token, which a new
            // service over the same folder picks up as a running session.
            Assert.True((await auth.AuthenticateAsync("ana", "s3cret!", true)).IsSuccess);
            var next = OpenService(folder);
            Assert.Equal("ana", next.LastUsedUsername);
            Assert.True(next.LastRememberMe);
            Assert.True(next.IsAuthenticated);
            Assert.Equal("ana", next.CurrentUser);

            // A token file whose signature does not match its content restores no session.
            var tokenPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DataAcquisition", "auth.token");
            var token = File.ReadAllText(tokenPath);
            // Everything up to the last dot is kept and the part after it is replaced, so the
            // content is unchanged but its signature no longer matches.
            File.WriteAllText(tokenPath, token.Substring(0, token.LastIndexOf('.') + 1) + "AAAA");
            Assert.False(OpenService(folder).IsAuthenticated);

            // Signing in again without remember-me clears both the stored username and the flag
            // for the next start.
            Assert.True((await next.AuthenticateAsync("ana", "s3cret!", false)).IsSuccess);
            var after = OpenService(folder);
            Assert.Equal("", after.LastUsedUsername);
            Assert.False(after.LastRememberMe);
        }
    }
}
