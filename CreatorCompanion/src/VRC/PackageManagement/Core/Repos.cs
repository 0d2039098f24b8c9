/*
 * Gives package providers: two remote repositories whose listing is downloaded and parsed on each
 * call, and one built from local package folders. A remote provider forms its URL from
 * VCC.VendorUrl at call time, blocks while downloading and returns the listing's packages map. Any
 * failure is logged and yields an empty map. The local provider reads one manifest per folder and
 * groups the results by package id and version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VRC.PackageManagement.Core
{
    /// <summary>
    /// The vendor's repositories, read from VCC.VendorUrl each time they are asked for packages.
    /// </summary>
    public static class Repos
    {
        /// <summary>
        /// Each get makes a new provider, and the vendor URL is not read until packages are asked
        /// for.
        /// </summary>
        public static IVRCPackageProvider Official { get { return new RemoteRepo("Official", "/repos/official.json"); } }
        public static IVRCPackageProvider Curated { get { return new RemoteRepo("Curated", "/repos/curated.json"); } }

        public static byte[] Download(string url)
        {
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                // The download runs on a pool thread, and Result blocks the caller for up to the
                // 30 second timeout. Errors come out wrapped in an AggregateException.
                return Task.Run(() => client.GetByteArrayAsync(url)).Result;
            }
        }
    }

    public class RemoteRepo : IVRCPackageProvider
    {
        private readonly string _path;
        public string Name { get; }

        public RemoteRepo(string name, string path)
        {
            Name = name;
            _path = path;
        }

        public Dictionary<string, VRCPackageVersionList> GetPackagesWithVersions()
        {
            var url = VCC.VendorUrl + _path;
            try
            {
                var listing = JObject.Parse(System.Text.Encoding.UTF8.GetString(Repos.Download(url)));
                // A listing without packages gives null here and throws, which the catch turns
                // into an empty map.
                return listing["packages"].ToObject<Dictionary<string, VRCPackageVersionList>>();
            }
            catch (Exception e)
            {
                // GetBaseException unwraps the AggregateException from Result down to the
                // underlying error.
                VRCLibLogger.LogWarning($"Could not read the {Name} repository at {url}: {e.GetBaseException().Message}");
                return new Dictionary<string, VRCPackageVersionList>();
            }
        }
    }

    /// <summary>
    /// The user's local package folders (settings.userPackageFolders), one version each.
    /// </summary>
    public class UserRepo : IVRCPackageProvider
    {
        private readonly IEnumerable<string> _folders;
        public string Name { get { return "User"; } }

        public UserRepo(IEnumerable<string> folders)
        {
            _folders = folders;
        }

        public Dictionary<string, VRCPackageVersionList> GetPackagesWithVersions()
        {
            var result = new Dictionary<string, VRCPackageVersionList>();
            // The folders are enumerated on each call, so later changes to the collection passed
            // in show up.
            foreach (var folder in _folders)
            {
                var manifest = Utilities.ReadManifest(folder);
                if (manifest == null) continue;
                manifest.LocalPath = folder;
                if (!result.TryGetValue(manifest.Id, out var list))
                {
                    result[manifest.Id] = list = new VRCPackageVersionList();
                }
                // Folders with the same id collect under one list; for two with the same id and
                // version, the later one wins.
                list.versions[manifest.version] = manifest;
            }
            return result;
        }
    }
}
