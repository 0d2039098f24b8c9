/*
 * Lets code on any thread queue an action that the main thread runs later. A single hidden object
 * is made when the runtime loads and is kept across scene loads. Dispatch only enqueues, and that
 * object's Update runs whatever was queued, frame by frame.
 */
using System;
using System.Collections.Concurrent;
using UnityEngine;

namespace VRC.Core
{
    /// <summary>
    /// Runs actions handed in from any thread on the main thread, in the next frame.
    /// </summary>
    public class UpdateDelegator : MonoBehaviour
    {
        private static readonly ConcurrentQueue<Action> _actions = new ConcurrentQueue<Action>();

        [RuntimeInitializeOnLoadMethod]
        private static void CreateInstance()
        {
            // Drops anything queued before the instance exists.
            _actions.Clear();
            var instance = new GameObject("UpdateDelegator");
            DontDestroyOnLoad(instance);
            instance.AddComponent<UpdateDelegator>();
        }

        public static void Dispatch(Action action)
        {
            _actions.Enqueue(action);
        }

        private void Update()
        {
            // Only as many actions as were queued when this drain began run now. Actions
            // dispatched meanwhile wait for the next frame, so an action that dispatches again
            // can't loop forever.
            var count = _actions.Count;
            while (count-- > 0 && _actions.TryDequeue(out var action))
            {
                // A throwing action is logged, and the rest still run.
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
