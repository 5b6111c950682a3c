/*
 * Exposes the application version, prefixed with "Version ", as a read-only display string.
 */
using System;
using DataAcquisition.Infrastructure;

namespace DataAcquisition.ViewModels
{
    public class AboutViewModel
    {
        public string AppVersion => $"Version {AppInfo.Version}";

        public AboutViewModel()
        {
        }
    }
}
