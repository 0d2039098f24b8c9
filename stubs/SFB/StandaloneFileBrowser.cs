// Stand-in for the StandaloneFileBrowser library (the host's file dialogs). A dialog prints its
// title and takes the chosen path from the player's next input line; an empty line cancels it.
using System;
using UnityEngine;

namespace SFB
{
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }

    public class StandaloneFileBrowser
    {
        private static readonly IStandaloneFileBrowser _platformWrapper = new ConsoleFileBrowser();

        public static string[] OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            var extensions = string.IsNullOrEmpty(extension) ? null : new[] { new ExtensionFilter("", extension) };
            return _platformWrapper.OpenFilePanel(title, directory, extensions, multiselect);
        }

        public static string[] OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return _platformWrapper.OpenFolderPanel(title, directory, multiselect);
        }
    }

    /// <summary>
    /// A dialog on the player's console.
    /// </summary>
    public class ConsoleFileBrowser : IStandaloneFileBrowser
    {
        private static string[] Ask(string title)
        {
            Player.Print("Dialog: " + title + " (enter a path, or an empty line to cancel)");
            var line = Player.ReadInputLine();
            return string.IsNullOrWhiteSpace(line) ? new string[0] : new[] { line.Trim() };
        }

        /// <summary>
        /// The directory, the extension filters and multiselect are ignored here, and at most one
        /// path comes back. The library passes them on to the host's native dialog.
        /// </summary>
        public string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect) => Ask(title);

        public string[] OpenFolderPanel(string title, string directory, bool multiselect) => Ask(title);

        public void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> cb) => cb(Ask(title));

        public void OpenFolderPanelAsync(string title, string directory, bool multiselect, Action<string[]> cb) => cb(Ask(title));

        public string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            var chosen = Ask(title);
            return chosen.Length == 0 ? "" : chosen[0];
        }

        public void SaveFilePanelAsync(string title, string directory, string defaultName, ExtensionFilter[] extensions, Action<string> cb) => cb(SaveFilePanel(title, directory, defaultName, extensions));
    }
}
