/*
 * Welcome screen view; SetText fills the intro label and replaces each {VERSION} token with the
 * application version.
 */
using UnityEngine;
using UnityEngine.UI;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// View for the welcome screen
    /// </summary>
    public class WelcomeView : FSM.StateViewBase
    {
        public GameObject intro;

        public Text introText;

        public void SetText(string value)
        {
            introText.text = value.Replace("{VERSION}", Application.version);
        }
    }
}
