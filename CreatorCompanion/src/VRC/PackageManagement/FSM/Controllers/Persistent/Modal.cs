using System.Threading.Tasks;
using VRC.PackageManagement.UI;

namespace VRC.PackageManagement.FSM.Controllers.Persistent
{
    /// <summary>
    /// Asks a question through the one modal dialog and completes with the index of the button
    /// clicked.
    /// </summary>
    public static class Modal
    {
        private static ModalDialog _dialog;
        private static TaskCompletionSource<int> _choice;

        public static void Initialize(ModalDialog dialog)
        {
            _dialog = dialog;
            _dialog.Show(false);
            _dialog.OnButtonClicked += index => _choice?.TrySetResult(index);
        }

        public static Task<int> Show(string header, params string[] buttons)
        {
            _choice = new TaskCompletionSource<int>();
            _dialog.SetLabels(header, buttons);
            _dialog.Show(true);
            return _choice.Task;
        }
    }
}
