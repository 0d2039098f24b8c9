/*
 * Base for every state controller. It keeps the settings, view and shared data, and hides the view
 * on construction. It shows the view on OnEnter and hides it on OnExit. Transition requests go out
 * through a static event that StateManager subscribes to.
 */
using UnityEngine;
using System;

namespace VRC.PackageManagement.FSM
{
    [System.Serializable]
    public class StateControllerBase
    {
        protected StateViewBase view;
        protected Settings settings;
        protected StateManager.SharedData data;
        /// <summary>
        /// Static, so a request from any controller instance reaches the same subscribers; with no
        /// subscriber the request is dropped.
        /// </summary>
        public static event Action<StateManager.State> OnTransitionRequest;

        public StateControllerBase(Settings settings, StateViewBase view, StateManager.SharedData data)
        {
            this.settings = settings;
            this.view = view;
            this.data = data;
            this.view.Show(false);
        }

        public virtual void OnEnter()
        {
            view.Show(true);
        }

        public virtual void OnExit()
        {
            view.Show(false);
        }

        /// <summary>
        /// Call to request a transition to a new state.
        /// </summary>
        /// <param name="target"></param>
        protected virtual void TransitionTo(StateManager.State target)
        {
            OnTransitionRequest?.Invoke(target);
        }
    }
}
