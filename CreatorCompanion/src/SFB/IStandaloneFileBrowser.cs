/*
 * Declares a file-dialog abstraction. The synchronous methods return the chosen paths directly,
 * and the asynchronous ones hand them to a callback. Open panels yield an array of paths, and save
 * panels yield a single path.
 */
using System;

namespace SFB
{
	public interface IStandaloneFileBrowser
	{
		string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect);

		string[] OpenFolderPanel(string title, string directory, bool multiselect);

		void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<string[]> cb);

		void OpenFolderPanelAsync(string title, string directory, bool multiselect, Action<string[]> cb);

		string SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions);

		void SaveFilePanelAsync(string title, string directory, string defaultName, ExtensionFilter[] extensions, Action<string> cb);
	}
}
