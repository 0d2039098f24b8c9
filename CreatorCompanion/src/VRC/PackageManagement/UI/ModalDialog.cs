/*
 * Builds a modal choice dialog at runtime: SetLabels sets the header and spawns one button per
 * label under buttonsParent, and clicking any button hides the dialog, reports that button's
 * zero-based index through OnButtonClicked, then destroys every spawned button.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace VRC.PackageManagement.UI
{
    public class ModalDialog : MonoBehaviour
    {
        public Text header;
        public Button buttonPrefab;
        public RectTransform buttonsParent;
        [Header("Normal button color")]
        public ColorBlock defaultButtonColor;
        [Header("Cancel button color")]
        public ColorBlock cancelButtonColor;
        public event Action<int> OnButtonClicked;

        private Button[] _buttons;

        public void Show(bool value)
        {
            this.gameObject.SetActive(value);
        }

        public void SetLabels(string headerLabel, string[] buttonLabels)
        {
            header.text = headerLabel;
            _buttons = new Button[buttonLabels.Length];
            for (int i = 0; i < _buttons.Length; ++i)
            {
                _buttons[i] = Instantiate(buttonPrefab, buttonsParent);
                _buttons[i].GetComponentInChildren<Text>().text = buttonLabels[i];

                // Copied per iteration so each listener reports its own index, not the shared loop
                // variable's final value.
                var buttonValue = i;
                _buttons[i].onClick.AddListener(() =>
                {
                    Show(false);
                    OnButtonClicked?.Invoke(buttonValue);
                    ClearButtons();
                });

                // The last button gets cancel colors only when there are two or more; labels Yes,
                // No color No as cancel, while a lone OK stays default.
                if (_buttons.Length > 1 && i == _buttons.Length - 1)
                {
                    _buttons[i].colors = cancelButtonColor;
                }
                else
                {
                    _buttons[i].colors = defaultButtonColor;
                }
            }
        }

        void ClearButtons()
        {
            for (int i = 0; i < _buttons.Length; ++i)
            {
                Destroy(_buttons[i].gameObject);
            }
            // Reset to empty so a repeated clear finds nothing to destroy.
            _buttons = Array.Empty<Button>();
        }
    }
}
