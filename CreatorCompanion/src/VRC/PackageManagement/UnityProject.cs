/*
 * Manages the VPM packages of one Unity project folder and reports which SDK kind the folder
 * holds. FindPackage picks a version from the providers. AddVPMPackage stages that package in a
 * temp folder, installs the missing dependencies first, copies the package into Packages/ and
 * records it in vpm-manifest.json. ResolveVPMManifest and Migrate both end in AddVPMPackage. All
 * manifest access goes through ReadVpmManifest and WriteVpmManifest, which make sure a
 * dependencies object and the Packages folder exist.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Semver;
using VRC.PackageManagement.Core;

namespace VRC.PackageManagement
{
    /// <summary>
    /// A Unity project folder: its kind, and the packages in its Packages/ folder, recorded in
    /// Packages/vpm-manifest.json.
    /// </summary>
    public class UnityProject
    {
        /// <summary>
        /// The editor version that the app supports.
        /// </summary>
        public const string SupportedUnityVersion = "2019.4.31f1";

        /// <summary>
        /// The folder of a legacy SDK, and the marker file of each legacy kind inside it.
        /// </summary>
        public const string LegacySDKFolder = "Assets/VRCSDK";
        /// <summary>
        /// GetSDKType returns the first marker it finds, so order decides mixed folders: one
        /// holding both VRCSDK2.dll and VRCSDK3.dll reports SDK2.
        /// </summary>
        static readonly (string marker, ProjectSDKType type)[] LegacyMarkers =
        {
            ("Plugins/VRCSDK2.dll", ProjectSDKType.SDK2),
            ("Plugins/VRCSDK3A.dll", ProjectSDKType.ClassicAvatar),
            ("Plugins/VRCSDK3.dll", ProjectSDKType.ClassicWorld)
        };

        /// <summary>
        /// Avatar, World and StarterSDK come from installed packages, and the last three from
        /// legacy marker files. None means that nothing matched.
        /// </summary>
        public enum ProjectSDKType
        {
            None,
            Avatar,
            World,
            StarterSDK,
            SDK2,
            ClassicAvatar,
            ClassicWorld
        }

        public string ProjectPath { get; }
        public UnityProjectPackageProvider Provider { get; }
        /// <summary>
        /// Both paths are recomputed from ProjectPath on each use.
        /// </summary>
        string PackagesPath { get { return Path.Combine(ProjectPath, "Packages"); } }
        string VpmManifestPath { get { return Path.Combine(PackagesPath, "vpm-manifest.json"); } }

        public UnityProject(string path)
        {
            ProjectPath = path;
            Provider = new UnityProjectPackageProvider(path);
        }

        public ProjectSDKType GetSDKType()
        {
            // Package checks come before the legacy markers, so an installed package decides the
            // kind even if a legacy folder remains. If both avatars and worlds are present, the
            // result is Avatar.
            if (Provider.HasPackage("com.weldaria.avatars")) return ProjectSDKType.Avatar;
            if (Provider.HasPackage("com.weldaria.worlds")) return ProjectSDKType.World;
            if (Provider.HasPackage("com.weldaria.base")) return ProjectSDKType.StarterSDK;
            foreach (var (marker, type) in LegacyMarkers)
            {
                if (File.Exists(Path.Combine(ProjectPath, LegacySDKFolder, marker))) return type;
            }
            return ProjectSDKType.None;
        }

        public static bool IsPreUPMProject(string path)
        {
            // A missing Packages folder also gives true. Migrate writes a minimal manifest.json,
            // after which this returns false.
            return !File.Exists(Path.Combine(path, "Packages", "manifest.json"));
        }

        public static bool ProjectTypeCanBeMigrated(ProjectSDKType type)
        {
            // Only these two kinds have a package that Migrate can map them to.
            return type == ProjectSDKType.ClassicAvatar || type == ProjectSDKType.ClassicWorld;
        }

        /// <summary>
        /// The file exists and its editor version, the folder above Editor/ as the Hub lays
        /// editors out, is the supported one.
        /// </summary>
        public static bool PathIsValidUnityVersion(string path)
        {
            // Example: ".../2019.4.31f1/Editor/Unity.exe" passes, because its Editor folder sits
            // in a folder named SupportedUnityVersion. Any other version folder, or an executable
            // outside an Editor folder, gives false.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            var editorFolder = Directory.GetParent(path);
            return editorFolder?.Name == "Editor" && editorFolder.Parent?.Name == SupportedUnityVersion;
        }

        /// <summary>
        /// The newest version of id that the first provider to hold it has, within range when
        /// one is given.
        /// </summary>
        public static VRCPackageManifest FindPackage(string id, string range, IEnumerable<IVRCPackageProvider> providers)
        {
            foreach (var provider in providers.Where(p => p != null))
            {
                // Providers that don't list the id are skipped.
                if (!provider.GetPackagesWithVersions().TryGetValue(id, out var list)) continue;
                // An empty or null range accepts any version. Otherwise the range is read as npm
                // syntax: "^3.1.0" accepts 3.1.0 up to, but not including, 4.0.0, and a bare
                // "1.2.0" accepts only 1.2.0.
                var versionRange = string.IsNullOrWhiteSpace(range) ? SemVersionRange.All : SemVersionRange.ParseNpm(range);
                // Versions are compared by semver precedence, not as strings, so 1.10.0 ranks
                // above 1.2.0. A version string that can't be parsed throws out of this method.
                var best = list.versions.Values
                    .Select(m => (manifest: m, version: SemVersion.Parse(m.version, SemVersionStyles.Any)))
                    .Where(m => versionRange.Contains(m.version))
                    .OrderByDescending(m => m.version, SemVersion.PrecedenceComparer)
                    .FirstOrDefault();
                // When no version is in range, FirstOrDefault yields a default tuple with a null
                // manifest, and the search moves on to the next provider. The result can therefore
                // come from a later provider even when an earlier one lists the id.
                if (best.manifest != null) return best.manifest;
            }
            return null;
        }

        /// <summary>
        /// Installs package into Packages/&lt;id&gt; in place of any installed version, after the
        /// dependencies that the project lacks, and records it in vpm-manifest.json.
        /// </summary>
        public bool AddVPMPackage(VRCPackageManifest package, IEnumerable<IVRCPackageProvider> providers)
        {
            // Each call, including each recursive call for a dependency, gets its own staging
            // folder. The finally block deletes it whether the call succeeds, fails or throws.
            var staging = Path.Combine(Path.GetTempPath(), "vpm-" + Guid.NewGuid().ToString("N"));
            try
            {
                VRCLibLogger.LogInfo($"Adding {package.Id} {package.Version}");
                if (package.LocalPath != null)
                {
                    // A package with a LocalPath is copied from disk. Otherwise the whole zip is
                    // downloaded into memory and extracted.
                    Utilities.CopyDirectory(package.LocalPath, staging);
                }
                else
                {
                    using (var zip = new ZipArchive(new MemoryStream(Repos.Download(package.url))))
                    {
                        zip.ExtractToDirectory(staging);
                    }
                }
                // Dependencies are installed before the package itself. A dependency counts as
                // present by id alone, whatever version is installed.
                foreach (var dependency in package.vpmDependencies ?? new Dictionary<string, string>())
                {
                    if (Provider.HasPackage(dependency.Key)) continue;
                    var found = FindPackage(dependency.Key, dependency.Value, providers);
                    if (found == null)
                    {
                        VRCLibLogger.LogError($"Could not find {dependency.Key} {dependency.Value}, which {package.Id} needs");
                        // Returning here leaves any dependencies already added in place, while the
                        // package itself is neither copied nor recorded.
                        return false;
                    }
                    if (!AddVPMPackage(found, providers)) return false;
                }
                var target = Path.Combine(PackagesPath, package.Id);
                // The old folder is removed first so files dropped by the new version don't
                // linger.
                if (Directory.Exists(target)) Directory.Delete(target, true);
                Directory.CreateDirectory(PackagesPath);
                Utilities.CopyDirectory(staging, target);
                var manifest = ReadVpmManifest();
                // The entry is replaced whole, so the manifest holds only the version, for example
                // "com.x": { "version": "1.2.0" }.
                manifest["dependencies"][package.Id] = new JObject { ["version"] = package.Version };
                WriteVpmManifest(manifest);
                VRCLibLogger.LogInfo($"Added {package.Id} {package.Version}");
                return true;
            }
            catch (Exception e)
            {
                // GetBaseException gives the innermost cause, such as the IO or download error,
                // rather than a wrapper.
                VRCLibLogger.LogError($"Could not add {package.Id} {package.Version}: {e.GetBaseException().Message}");
                return false;
            }
            finally
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }

        public void RemoveVPMPackage(string id)
        {
            var target = Path.Combine(PackagesPath, id);
            // A missing folder is skipped. Removing an id the manifest lacks changes nothing, and
            // the manifest is still rewritten.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            var manifest = ReadVpmManifest();
            ((JObject)manifest["dependencies"]).Remove(id);
            WriteVpmManifest(manifest);
            VRCLibLogger.LogInfo("Removed " + id);
        }

        /// <summary>
        /// Installs each package that vpm-manifest.json names and the project lacks, at the
        /// recorded version.
        /// </summary>
        public bool ResolveVPMManifest(IEnumerable<IVRCPackageProvider> providers)
        {
            foreach (var dependency in ((JObject)ReadVpmManifest()["dependencies"]).Properties().ToList())
            {
                if (Provider.HasPackage(dependency.Name)) continue;
                // The recorded version is used as the range, so "1.2.0" finds exactly that
                // version. A missing version accepts the newest one.
                var package = FindPackage(dependency.Name, dependency.Value["version"]?.ToString(), providers);
                if (package == null)
                {
                    VRCLibLogger.LogError($"Could not find {dependency.Name} in any repository");
                    // Processing stops at the first failure. Packages installed earlier in the
                    // loop stay installed.
                    return false;
                }
                if (!AddVPMPackage(package, providers)) return false;
            }
            return true;
        }

        /// <summary>
        /// Turns a legacy SDK3 project into an Avatar or World project: removes the legacy SDK
        /// folder and adds the package in its place.
        /// </summary>
        public bool Migrate(IEnumerable<IVRCPackageProvider> providers)
        {
            var type = GetSDKType();
            if (!ProjectTypeCanBeMigrated(type))
            {
                VRCLibLogger.LogError($"A {type} project can't be migrated");
                return false;
            }
            // Only ClassicAvatar and ClassicWorld get past the check above, so anything that isn't
            // ClassicAvatar here is ClassicWorld.
            var id = type == ProjectSDKType.ClassicAvatar ? "com.weldaria.avatars" : "com.weldaria.worlds";
            // A null range takes the newest version available.
            var package = FindPackage(id, null, providers);
            if (package == null)
            {
                VRCLibLogger.LogError($"Could not find {id} in any repository");
                return false;
            }
            VRCLibLogger.LogInfo("Removing the legacy SDK in " + LegacySDKFolder);
            // The legacy folder is deleted before the package is added, so if AddVPMPackage fails
            // the project is left without either SDK. The marker found by GetSDKType shows that
            // the folder exists.
            Directory.Delete(Path.Combine(ProjectPath, LegacySDKFolder), true);
            File.Delete(Path.Combine(ProjectPath, LegacySDKFolder + ".meta"));
            var upmManifest = Path.Combine(PackagesPath, "manifest.json");
            // A minimal UPM manifest is written when none exists, so IsPreUPMProject reports false
            // afterwards.
            if (!File.Exists(upmManifest))
            {
                Directory.CreateDirectory(PackagesPath);
                File.WriteAllText(upmManifest, "{\n  \"dependencies\": {}\n}\n");
            }
            return AddVPMPackage(package, providers);
        }

        JObject ReadVpmManifest()
        {
            // A missing file gives an empty object. Text that isn't valid JSON throws from
            // JObject.Parse.
            var manifest = File.Exists(VpmManifestPath) ? JObject.Parse(File.ReadAllText(VpmManifestPath)) : new JObject();
            // A missing or non-object dependencies entry is replaced, so callers can index it and
            // cast it to JObject.
            if (!(manifest["dependencies"] is JObject)) manifest["dependencies"] = new JObject();
            return manifest;
        }

        void WriteVpmManifest(JObject manifest)
        {
            // The folder is created first so writing works in a project that has no Packages
            // folder yet.
            Directory.CreateDirectory(PackagesPath);
            File.WriteAllText(VpmManifestPath, manifest.ToString(Formatting.Indented));
        }
    }
}
