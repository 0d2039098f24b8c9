using System.Collections.Generic;
using Newtonsoft.Json;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The fields of a package.json. Url is where a repository serves the version's zip;
    /// LocalPath is the folder of a user package.
    /// </summary>
    public class VRCPackageManifest
    {
        public string name;
        public string displayName;
        public string version;
        public string description;
        public string url;
        public Dictionary<string, string> vpmDependencies = new Dictionary<string, string>();

        [JsonIgnore] public string LocalPath;
        [JsonIgnore] public string Id { get { return name; } }
        [JsonIgnore] public string Title { get { return displayName; } }
        [JsonIgnore] public string Description { get { return description; } }
        [JsonIgnore] public string Version { get { return version; } }
    }

    public interface IVRCPackageVersionList
    {
        Dictionary<string, VRCPackageManifest> versions { get; }
    }

    /// <summary>
    /// All versions of one package, keyed by version.
    /// </summary>
    public class VRCPackageVersionList : IVRCPackageVersionList
    {
        public Dictionary<string, VRCPackageManifest> versions { get; set; } = new Dictionary<string, VRCPackageManifest>();
    }

    /// <summary>
    /// A repository of packages: each package id with its versions.
    /// </summary>
    public interface IVRCPackageProvider
    {
        string Name { get; }
        Dictionary<string, VRCPackageVersionList> GetPackagesWithVersions();
    }
}
