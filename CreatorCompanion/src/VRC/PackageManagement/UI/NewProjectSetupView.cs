/*
 * Backs the new-project form. While it is shown, the project name field is focused and filters
 * typed characters. The view also exposes a curtain that can cover the form.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class NewProjectSetupView : StateViewBase
    {
        public InputField projectNameField;
        public InputField projectFolderField;
        public Text projectPathText;
        public Text projectTemplateText;
        public Button chooseFolderButton;
        public Button makeProjectButton;
        public Graphic curtain;

        private HashSet<char> _allowedSymbols = new HashSet<char>{ '_', '-', ' ', '.' };

        protected override void OnShow()
        {
            // The handler is removed in OnHide, which keeps repeated shows from subscribing it
            // more than once.
            projectNameField.onValidateInput += OnValidateInput;
            projectNameField.Select();
        }

        protected override void OnHide()
        {
            projectNameField.onValidateInput -= OnValidateInput;
        }
        
        public void ShowCurtain(bool value)
        {
            curtain.gameObject.SetActive(value);
        }

        /// <summary>
        /// Returning '\0' makes the InputField drop the character. For example, 'a' and '-' are
        /// kept, while '/' and ':' are rejected. IsLetterOrDigit also accepts non-ASCII letters
        /// such as 'é'.
        /// </summary>
        char OnValidateInput(string text, int charindex, char addedchar)
        {
            return char.IsLetterOrDigit(addedchar) || _allowedSymbols.Contains(addedchar)
                   ? addedchar
                   : '\0';
        }

        
    }
}
