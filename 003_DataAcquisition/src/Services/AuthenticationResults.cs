/*
 * Outcome objects for login and registration. IsSuccess selects the case: AuthenticationService
 * fills ErrorMessage on failure and User on success.
 */
using System.Text.Json;
using System.Windows;
using DataAcquisition.Services.Configuration;

namespace DataAcquisition.Services
{
    public class AuthenticationResult
    {
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public User? User { get; set; }
    }

    public class RegistrationResult
    {
        public bool IsSuccess { get; set; }
        public string? ErrorMessage { get; set; }
        public User? User { get; set; }
    }
}
