/*
 * Holds the app's settings as public fields serialized with Json.NET. Load reads a file, or starts
 * from defaults, and remembers the path. Save writes every field back to that same path, and each
 * method that changes a list calls Save itself when the list actually changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VRC.PackageManagement
{
    /// <summary>
    /// The app's settings, kept as settings.json in the app's own folder.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// SpecialFolderOption.Create makes the local application data folder if it is missing.
        /// </summary>
        public static string AppFolder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "CreatorCompanion"); } }

        public static string DefaultPath { get { return Path.Combine(AppFolder, "settings.json"); } }

        public string pathToUnityExe = "";
        public string pathToUnityHub = @"C:\Program Files\Unity Hub\Unity Hub.exe";
        public List<string> unityEditors = new List<string>();
        public string defaultProjectPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Projects");
        public List<string> userProjects = new List<string>();
        public List<string> userPackageFolders = new List<string>();
        public int lastUIState;
        public int windowSize;
        public bool allowPii;

        /// <summary>
        /// Private, so Json.NET leaves it out of the file. Only Load sets it, and Save needs it
        /// set.
        /// </summary>
        private string _path;

        /// <summary>
        /// Reads the settings at path (DefaultPath when null); defaults where there is no file.
        /// </summary>
        public static Settings Load(string path)
        {
            path = path ?? DefaultPath;
            // Fields missing from the file keep their initializer defaults.
            var settings = File.Exists(path) ? JsonConvert.DeserializeObject<Settings>(File.ReadAllText(path)) : new Settings();
            settings._path = path;
            return settings;
        }

        public void Save()
        {
            // Makes the folder on the first save and does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public bool AddLocalPackage(string path)
        {
            // The match is ordinal and case-sensitive, so the same folder written another way is
            // added again.
            if (userPackageFolders.Contains(path)) return false;
            userPackageFolders.Add(path);
            Save();
            return true;
        }

        public bool RemoveLocalPackage(string path)
        {
            // Removes only the first matching entry.
            if (!userPackageFolders.Remove(path)) return false;
            Save();
            return true;
        }

        /// <summary>
        /// Drops the package folders that are gone or no longer hold a package.
        /// </summary>
        public void RemoveInvalidPackages()
        {
            // RemoveAll returns how many entries were dropped, and the file is written only if
            // that count is above zero.
            if (userPackageFolders.RemoveAll(folder => !Utilities.FolderIsVPMPackage(folder)) > 0)
            {
                Save();
            }
        }
    }
}
