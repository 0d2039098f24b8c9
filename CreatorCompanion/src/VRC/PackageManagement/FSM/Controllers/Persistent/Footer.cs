/*
 * Wraps the footer view, which stays up across every state. It activates the view, exposes the
 * view's readout text field so log output can be routed to it, and opens the log file when the
 * view is clicked.
 */
using UnityEngine;
using VRC.PackageManagement;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.FSM.Controllers.Persistent
{
    public class Footer : StateControllerBase
    {
        //this state controller always lives, represents an FSM footer that lives across view states
        FooterView _view;
        TextFieldController _readout;
        public TextFieldController Readout { get { return _readout; } }

        public Footer(Settings settings, FooterView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            Initialize();
        }

        private void Initialize()
        {
            _view.gameObject.SetActive(true);
            _view.OnViewClicked += OnViewClicked;
            _readout = _view.readout;
        }

        void OnViewClicked()
        {
            Application.OpenURL("file:///" + VRCLogger.LogPath);
        }

        ~Footer()
        {
            if(_view != null) {
                _view.OnViewClicked -= OnViewClicked;
            }
        }
    }
}
