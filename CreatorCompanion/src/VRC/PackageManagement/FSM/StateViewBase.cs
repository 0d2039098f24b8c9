/*
 * Base for screen views. Showing or hiding toggles the Canvas component, which is fetched once and
 * cached, then calls the OnShow or OnHide hook that subclasses override.
 */
using UnityEngine;

namespace VRC.PackageManagement.FSM
{
    public class StateViewBase : MonoBehaviour
    {
        private Canvas _canvas;
        public Canvas Canvas {
            get {
                if(_canvas == null) {
                    _canvas = GetComponent<Canvas>();
                }
                return _canvas;
            }
        }

        protected virtual void OnShow()
        {

        }

        protected virtual void OnHide()
        {

        }

        public virtual void Show(bool value)
        {
            // Only the Canvas is toggled, not the GameObject; the hook runs on every call, even
            // when nothing changed.
            Canvas.enabled = value;
            if (value) OnShow();
            else OnHide();
        }
    }
}
