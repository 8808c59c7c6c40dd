/*
 * The driver's version, and its licence check: a development licence is held only when the
 * processor keeps a development licence file for this driver in its License folder.
 */
using System;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.License
{
    public static class SOLNOTECLicenseFiles
    {
        public static string driverVersion(Assembly assembly)
        {
            var informational = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

            return informational ?? assembly?.GetName().Version?.ToString() ?? string.Empty;
        }

        public static bool isDevelopment()
        {
            var driver = typeof(SOLNOTECLicenseFiles).Assembly.GetName().Name;

            return File.Exists(Path.Combine(AppContext.BaseDirectory, "License", driver + ".development.lic"));
        }
    }
}
