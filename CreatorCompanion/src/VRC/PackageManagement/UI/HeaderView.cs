/*
 * Runs the persistent header bar. Each header button forwards its click to a matching event, and
 * other code subscribes to those events to switch screens. Unlike the other views, listeners are
 * added once in Start and removed in OnDestroy rather than per show and hide. The header also
 * toggles the navigation area, the optional update button and a blocking curtain with a message.
 * It sets the frame rate to 60 while the app has focus and 5 when it does not.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;
using System.Runtime.CompilerServices;

namespace VRC.PackageManagement.UI
{
    public class HeaderView : StateViewBase
    {
        public Button LogoButton;
        public Button ProjectsButton;
        public Button AddProjectButton;
        public Button NewProjectButton;
        public Button DocsButton;
        public Button ExploreButton;
        public Button SettingsButton;
        public Button LearnUdonButton;
        public Button LearnAvatarsButton;
        public Button ForumsButton;
        public Button ToolsButton;
        public Button UpdateButton;
        public GameObject NavContainer;
        public Graphic curtain;
        public Text curtainText;

        public event Action OnLogoClicked;
        public event Action OnUpdateClicked;
        public event Action OnProjectsClicked;
        public event Action OnSettingsClicked;
        public event Action OnAddProjectClicked;
        public event Action OnNewProjectClicked;
        public event Action OnDocsClicked;
        public event Action OnLearnUdonClicked;
        public event Action OnLearnAvatarsClicked;
        public event Action OnForumsClicked;
        public event Action OnToolsClicked;

        /// <summary>
        /// Explore is disabled permanently here. The update button starts hidden, and the header
        /// shows itself at startup through the base Show.
        /// </summary>
        private void Start()
        {
            ExploreButton.interactable = false;
            LogoButton.onClick.AddListener(() => { OnLogoClicked?.Invoke(); });
            ProjectsButton.onClick.AddListener(() => { OnProjectsClicked?.Invoke(); });
            SettingsButton.onClick.AddListener(() => { OnSettingsClicked?.Invoke(); });
            AddProjectButton.onClick.AddListener(() => { OnAddProjectClicked?.Invoke(); });
            NewProjectButton.onClick.AddListener(() => { OnNewProjectClicked?.Invoke(); });
            DocsButton.onClick.AddListener(() => { OnDocsClicked?.Invoke(); });
            LearnUdonButton.onClick.AddListener(() => { OnLearnUdonClicked?.Invoke(); });
            LearnAvatarsButton.onClick.AddListener(() => { OnLearnAvatarsClicked?.Invoke(); });
            ForumsButton.onClick.AddListener(() => { OnForumsClicked?.Invoke(); });
            ToolsButton.onClick.AddListener(() => { OnToolsClicked?.Invoke(); });

            Application.targetFrameRate = 60;

            ShowUpdate(false);
            Show(true);
        }

        /// <summary>
        /// Hiding the navigation also disables the logo button, so the logo cannot be used to
        /// navigate while the nav is hidden.
        /// </summary>
        public void ShowNav(bool value)
        {
            NavContainer.SetActive(value);
            LogoButton.interactable = value;
        }

        /// <summary>
        /// Each call with true adds another listener, and a call with false removes them all. Two
        /// true calls in a row would therefore make one click raise OnUpdateClicked twice.
        /// </summary>
        public void ShowUpdate(bool value)
        {
            UpdateButton.gameObject.SetActive(value);
            if (value)
            {
                UpdateButton.onClick.AddListener(() => { OnUpdateClicked?.Invoke(); });
            }
            else
            {
                UpdateButton.onClick.RemoveAllListeners();
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // We don't need to render while the application is in background, reduce fps to save CPU
            Application.targetFrameRate = hasFocus ? 60 : 5;
        }

        /// <summary>
        /// Showing the curtain resets its text to "Please Wait...". A custom message must be set
        /// with SetCurtainMessage after ShowCurtain(true), or it is overwritten.
        /// </summary>
        public void ShowCurtain(bool value)
        {
            if (value)
            {
                curtainText.text = "Please Wait...";
            }
            curtain.gameObject.SetActive(value);
        }

        public void SetCurtainMessage(string value)
        {
            curtainText.text = value;
        }

        /// <summary>
        /// The update button is included here as well, since ShowUpdate(true) may have left a
        /// listener on it.
        /// </summary>
        private void OnDestroy()
        {
            LogoButton.onClick.RemoveAllListeners();
            UpdateButton.onClick.RemoveAllListeners();
            ProjectsButton.onClick.RemoveAllListeners();
            SettingsButton.onClick.RemoveAllListeners();
            AddProjectButton.onClick.RemoveAllListeners();
            NewProjectButton.onClick.RemoveAllListeners();
            DocsButton.onClick.RemoveAllListeners();
            LearnUdonButton.onClick.RemoveAllListeners();
            LearnAvatarsButton.onClick.RemoveAllListeners();
            ForumsButton.onClick.RemoveAllListeners();
            ToolsButton.onClick.RemoveAllListeners();
        }
    }
}
