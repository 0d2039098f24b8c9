/*
 * Holds scene references for the screen that chooses between a new and an existing project; it
 * adds no behavior to StateViewBase.
 */
using UnityEngine;
using UnityEngine.UI;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class NewOrExistingView : StateViewBase
    {
        public Button newProjectButton;
        public RectTransform projectListContainer;
        public GameObject projectItemPrefab;
        public Button addProjectButton;
    }
}
