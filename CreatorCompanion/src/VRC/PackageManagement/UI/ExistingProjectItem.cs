/*
 * A project row that holds its select and remove buttons and its label, and drops every click
 * listener on both buttons when the row is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace VRC.PackageManagement.UI
{
    public class ExistingProjectItem : MonoBehaviour
    {
        public Button selectProjectButton;

        public TextMeshProUGUI projectButtonLabel;

        public Button removeProjectButton;

        private void OnDestroy()
        {
            removeProjectButton.onClick.RemoveAllListeners();
            selectProjectButton.onClick.RemoveAllListeners();
        }
    }
}
