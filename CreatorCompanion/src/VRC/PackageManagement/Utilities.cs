using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;
using VRC.PackageManagement.Core;

namespace VRC.PackageManagement
{
    public static class Utilities
    {
        private static readonly (int width, int height)[] WindowSizes = { (1024, 576), (1280, 720), (1600, 900), (1920, 1080) };

        /// <summary>
        /// The window size that settings.windowSize (0 to 3) picks.
        /// </summary>
        public static (int width, int height) GetWindowSize()
        {
            return WindowSizes[Math.Clamp(Settings.Load(null).windowSize, 0, WindowSizes.Length - 1)];
        }

        public static void ApplyWindowSize()
        {
            var size = GetWindowSize();
            Screen.SetResolution(size.width, size.height, false);
        }

        /// <summary>
        /// True for a folder's path: one that exists as a folder, or a path with no extension
        /// that is no file.
        /// </summary>
        public static bool IsPathDirectory(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (Directory.Exists(path)) return true;
            if (File.Exists(path)) return false;
            return string.IsNullOrEmpty(Path.GetExtension(path));
        }

        /// <summary>
        /// The package.json in folder, or null when there is none that can be read.
        /// </summary>
        public static VRCPackageManifest ReadManifest(string folder)
        {
            var path = Path.Combine(folder ?? "", "package.json");
            try
            {
                return File.Exists(path) ? JsonConvert.DeserializeObject<VRCPackageManifest>(File.ReadAllText(path)) : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// A package folder holds a package.json with a name and a version.
        /// </summary>
        public static bool FolderIsVPMPackage(string folder)
        {
            var manifest = ReadManifest(folder);
            return manifest != null && !string.IsNullOrWhiteSpace(manifest.name) && !string.IsNullOrWhiteSpace(manifest.version);
        }

        public static void CopyDirectory(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(source))
            {
                CopyDirectory(dir, Path.Combine(target, Path.GetFileName(dir)));
            }
        }
    }

    public static class DictionaryExtensions
    {
        /// <summary>
        /// The first key whose value equals value, or the default key when there is none.
        /// </summary>
        public static TKey FindFirstKeyByValue<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TValue value)
        {
            foreach (var pair in dictionary)
            {
                if (EqualityComparer<TValue>.Default.Equals(pair.Value, value)) return pair.Key;
            }
            return default;
        }
    }
}
