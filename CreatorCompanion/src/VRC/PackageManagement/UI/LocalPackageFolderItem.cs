/*
 * A row in the local package folder list. SettingsView fills its label and hooks its buttons, and
 * OnDestroy strips those click listeners when the list is cleared and rows are destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace VRC.PackageManagement.UI
{
    public class LocalPackageFolderItem : MonoBehaviour
    {
        public Button selectPackageButton;

        public TextMeshProUGUI packageButtonLabel;

        public Button removePackageButton;

        private void OnDestroy()
        {
            removePackageButton.onClick.RemoveAllListeners();
            selectPackageButton.onClick.RemoveAllListeners();
        }
    }
}
