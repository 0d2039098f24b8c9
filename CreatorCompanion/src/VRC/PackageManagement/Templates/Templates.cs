using System;
using System.IO;
using VRC.PackageManagement.Core;

namespace VRC.PackageManagement.Templates
{
    /// <summary>
    /// Project templates: the official ones shipped with the app and the user's own.
    /// </summary>
    public class Templates
    {
        public static string OfficialTemplatePath { get { return Path.Combine(AppContext.BaseDirectory, "Templates"); } }

        public static string UserTemplatePath { get { return Path.Combine(Settings.AppFolder, "Templates"); } }

        /// <summary>
        /// The template's package.json, or null when it has none that can be read.
        /// </summary>
        public static VRCPackageManifest GetManifestInDir(string dir)
        {
            return Utilities.ReadManifest(dir);
        }
    }
}
