/*
 * Tools tab. While it is shown, one button opens the bundled Quick Launcher executable and the
 * other opens its documentation page in the browser. OnHide removes both listeners.
 */
using System.IO;
using UnityEngine;

namespace VRC.PackageManagement.UI
{
	/// <summary>
	/// View for the tools
	/// </summary>
	public class ToolsView : FSM.StateViewBase
	{
		[SerializeField]
		private UnityEngine.UI.Button _VRCQuickLauncherButton;

		[SerializeField]
		private UnityEngine.UI.Button _VRCQuickLauncherLearnMoreButton;

		protected override void OnShow()
		{
			_VRCQuickLauncherButton.onClick.AddListener(OpenQuickLauncher);
			_VRCQuickLauncherLearnMoreButton.onClick.AddListener(OpenQuickLauncherDocs);
		}

		private void OpenQuickLauncher()
		{
			// The relative segment points to a Tools folder one level above the app's data folder,
			// and the OS resolves the path when the file URL is opened.
			string url = Path.Combine(Application.dataPath, "../Tools/VRC Quick Launcher/VRC Quick Launcher.exe");
			Application.OpenURL("file:///" + url);
		}

		private void OpenQuickLauncherDocs()
		{
			Application.OpenURL("https://docs.example/docs/quick-launcher");
		}

		protected override void OnHide()
		{
			_VRCQuickLauncherButton.onClick.RemoveAllListeners();
			_VRCQuickLauncherLearnMoreButton.onClick.RemoveAllListeners();
		}
	}
}
