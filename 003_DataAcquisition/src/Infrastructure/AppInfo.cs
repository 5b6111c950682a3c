/*
 * Version reads the file version of the executing assembly's file each time it is read.
 */
using System.Diagnostics;
using System.Reflection;

namespace DataAcquisition.Infrastructure
{
    public static class AppInfo
    {
        public static string Version => FileVersionInfo.GetVersionInfo(
            Assembly.GetExecutingAssembly().Location).FileVersion;
    }
}
