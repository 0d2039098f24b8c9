/*
 * Toggles the curtain object and its label text, disabling main UI raycasts while shown.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRC.PackageManagement.UI;

public class CurtainView : MonoBehaviour
{
	public CanvasGroup mainUICanvasGroup;

	public Text label;

	public void Show(bool value)
	{
		BlockInput(value);
		gameObject.SetActive(value);
	}

	public void BlockInput(bool value)
	{
		// Blocking input means the main UI stops taking raycasts.
		mainUICanvasGroup.blocksRaycasts = !value;
	}

	public void SetText(string value)
	{
		label.text = value;
	}
}
