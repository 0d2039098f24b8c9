/*
 * Lists the Unity editors installed through Unity Hub by running the Hub headless and reading the
 * path after each ', installed at ' marker in its output. The result is cached in a static list
 * that later calls reuse unless they ask for a fresh query. The Hub path is read from the saved
 * settings on each call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The Unity editors that Unity Hub has installed.
    /// </summary>
    public static class UnityEditorList
    {
        /// <summary>
        /// Null until the first GetAll; after that it holds the last result, empty or not.
        /// </summary>
        private static List<string> _editors;
        private const string InstalledAt = ", installed at ";

        public static bool HubIsInstalled()
        {
            return File.Exists(Settings.Load(null).pathToUnityHub);
        }

        /// <summary>
        /// Gives the Unity.exe paths that the Hub lists. Without waitForHubToStart a list kept from
        /// an earlier call is given instead of asking the Hub again.
        /// </summary>
        public static List<string> GetAll(bool waitForHubToStart)
        {
            if (!waitForHubToStart && _editors != null)
            {
                return _editors;
            }
            var editors = new List<string>();
            if (HubIsInstalled())
            {
                try
                {
                    var startInfo = new ProcessStartInfo(Settings.Load(null).pathToUnityHub, "-- --headless editors -i")
                    {
                        RedirectStandardOutput = true,
                        UseShellExecute = false
                    };
                    using (var hub = Process.Start(startInfo))
                    {
                        string line;
                        while ((line = hub.StandardOutput.ReadLine()) != null)
                        {
                            // A line such as 'X , installed at C:\Editors\X\Unity.exe' yields
                            // 'C:\Editors\X\Unity.exe'; lines without the marker are skipped.
                            var at = line.IndexOf(InstalledAt, StringComparison.Ordinal);
                            if (at >= 0) editors.Add(line.Substring(at + InstalledAt.Length).Trim());
                        }
                        hub.WaitForExit();
                    }
                }
                catch (Exception e)
                {
                    // Any paths read before the failure are kept.
                    VRCLibLogger.LogWarning("Could not list the editors of Unity Hub: " + e.Message);
                }
            }
            // Also cached when the Hub is missing or failed, so a later call without a fresh query
            // returns this same list.
            _editors = editors;
            return editors;
        }
    }
}
