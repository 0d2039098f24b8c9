/*
 * Checks for and downloads new versions of the app from the vendor server. GetLatest fetches and
 * parses latest.json. UpdateAvailable compares its "version" field with the running version, and
 * DownloadUpdate saves the file at its "url" to a temporary installer. Both public methods run the
 * blocking download on a thread-pool task, and any exception becomes a logged warning with a false
 * or null result. Each call fetches latest.json again, because nothing is cached.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Semver;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The app's own updates, from the vendor's server.
    /// </summary>
    public static class VCC
    {
        /// <summary>
        /// The vendor's base URL; the environment variable VCC_VENDOR_URL points it elsewhere.
        /// </summary>
        public static string VendorUrl { get { return (Environment.GetEnvironmentVariable("VCC_VENDOR_URL") ?? "https://vendor.example").TrimEnd('/'); } }

        static JObject GetLatest()
        {
            return JObject.Parse(System.Text.Encoding.UTF8.GetString(Repos.Download(VendorUrl + "/vcc/latest.json")));
        }

        public static async Task<bool> UpdateAvailable(SemVersion current)
        {
            try
            {
                var latest = await Task.Run(GetLatest);
                // A missing "version" key makes ToString throw on null, which the catch turns into
                // false.
                var version = SemVersion.Parse(latest["version"].ToString(), SemVersionStyles.Any);
                // Only a strictly higher precedence counts, so 2.1.0 against 2.0.5 gives true and
                // equal versions give false.
                return SemVersion.ComparePrecedence(version, current) > 0;
            }
            catch (Exception e)
            {
                VRCLibLogger.LogWarning("Could not check for updates: " + e.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Saves the latest installer to a temporary file and gives its path, or null on failure.
        /// </summary>
        public static async Task<string> DownloadUpdate()
        {
            try
            {
                return await Task.Run(() =>
                {
                    var url = GetLatest()["url"].ToString();
                    VRCLibLogger.LogInfo("Downloading " + url);
                    // The "N" format gives 32 hex digits with no hyphens, so each download writes
                    // to a new file.
                    var file = Path.Combine(Path.GetTempPath(), "CreatorCompanionSetup-" + Guid.NewGuid().ToString("N") + ".exe");
                    File.WriteAllBytes(file, Repos.Download(url));
                    VRCLibLogger.LogInfo("Saved installer to " + file);
                    return file;
                });
            }
            catch (Exception e)
            {
                VRCLibLogger.LogWarning("Could not download the update: " + e.GetBaseException().Message);
                return null;
            }
        }
    }
}
