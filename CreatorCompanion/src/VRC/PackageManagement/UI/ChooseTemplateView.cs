/*
 * Lets the user pick a project template and reports the choice through OnTemplateChosen as a
 * directory path. Four fixed buttons point at subfolders of the official template directory, and
 * Refresh adds one button per user template directory whose manifest loads. OnShow adds the
 * fixed-button listeners and OnHide removes them. Refresh and OnHide both go through
 * ClearUserTemplateList, so user buttons never pile up between refreshes or survive a hide.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;
using VRC.PackageManagement.Templates;

namespace VRC.PackageManagement.UI
{
    public class ChooseTemplateView : StateViewBase
    {
        public Button newWorldButton;
        public Button newAvatarButton;
        public Button newBaseButton;
        public Button newUdonSharpButton;
        public GameObject templateButtonPrefab;
        public Transform userTemplateContainer;

        private List<Button> _userTemplateButtons;

        /// <summary>
        /// Receives a template directory, for example Templates.OfficialTemplatePath combined with
        /// "Avatar" for the avatar button.
        /// </summary>
        public event Action<string> OnTemplateChosen;

        /// <summary>
        /// Listeners are added on every show, so OnHide must remove them; otherwise a second show
        /// would make one click raise the event twice.
        /// </summary>
        protected override void OnShow()
        {
            newAvatarButton.onClick.AddListener(() =>
            {
                OnTemplateChosen?.Invoke(Path.Combine(Templates.Templates.OfficialTemplatePath, "Avatar"));
            });
            newWorldButton.onClick.AddListener(() =>
            {
                OnTemplateChosen?.Invoke(Path.Combine(Templates.Templates.OfficialTemplatePath, "World"));
            });
            newBaseButton.onClick.AddListener(() =>
            {
                OnTemplateChosen?.Invoke(Path.Combine(Templates.Templates.OfficialTemplatePath, "Base"));
            });
            newUdonSharpButton.onClick.AddListener(() =>
            {
                OnTemplateChosen?.Invoke(Path.Combine(Templates.Templates.OfficialTemplatePath, "UdonSharp"));
            });
        }

        /// <summary>
        /// Clears the previous user buttons first, then builds one button per path. Paths whose
        /// manifest is null are skipped with a warning and get no button. An empty list leaves the
        /// container empty.
        /// </summary>
        public void Refresh(List<string> userTemplatePaths)
        {
            ClearUserTemplateList();
            foreach (var path in userTemplatePaths)
            {
                var manifest = Templates.Templates.GetManifestInDir(path);
                if (manifest == null)
                {
                    VRCLogger.LogWarning("Could not load manifest for template  at " + path);
                    continue;
                }
                var buttonObject = Instantiate(templateButtonPrefab, userTemplateContainer);
                var button = buttonObject.GetComponent<Button>();
                // When the prefab has no Button, the instantiated object stays in the container
                // without a listener until the next clear.
                if (button == null)
                {
                    Debug.LogError("Can't get button from User Template Button prefab " + templateButtonPrefab.name);
                    continue;
                }

                // The foreach variable is scoped to each pass in current C#, so every button
                // captures its own path.
                button.onClick.AddListener(() =>
                {
                    OnTemplateChosen?.Invoke(path);
                });
                // set the text
                var text = buttonObject.GetComponentInChildren<Text>();
                // The label is optional: without a Text child, the button keeps the prefab's text
                // instead of the manifest's displayName.
                if (text != null)
                {
                    text.text = manifest.displayName;
                }
            }
        }

        /// <summary>
        /// Destroys every child of the container, not only buttons. Unity's Destroy takes effect
        /// after the frame, so iterating the transform while destroying stays valid.
        /// </summary>
        public void ClearUserTemplateList()
        {
            foreach (Transform child in userTemplateContainer)
            {
                var button = child.GetComponent<Button>();
                if (button != null)
                {
                    button.onClick.RemoveAllListeners();
                }
                Destroy(child.gameObject);
            }
        }

        protected override void OnHide()
        {
            
            // empty the buttons list
            ClearUserTemplateList();
            
            // remove listeners
            newAvatarButton.onClick.RemoveAllListeners();
            newWorldButton.onClick.RemoveAllListeners();
            newBaseButton.onClick.RemoveAllListeners();
            newUdonSharpButton.onClick.RemoveAllListeners();
        }
    }

}
