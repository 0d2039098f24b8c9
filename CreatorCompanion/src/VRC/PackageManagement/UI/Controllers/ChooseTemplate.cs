/*
 * On entry, fills the template screen with the user's template folders sorted by path, or with
 * none when that folder is missing. Picking a template stores its path in the shared data and
 * moves to new project setup.
 */
using System.IO;
using System.Linq;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    public class ChooseTemplate : StateControllerBase
    {
        public ChooseTemplate(Settings settings, ChooseTemplateView view, StateManager.SharedData data) : base(settings, view, data)
        {
            // The chosen path must be stored before the transition, because NewProjectSetup reads
            // it on entry.
            view.OnTemplateChosen += path =>
            {
                data.chosenTemplatePath = path;
                TransitionTo(StateManager.State.NewProjectSetup);
            };
        }

        /// <summary>
        /// Shows the official templates and one button per folder in the user templates folder.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            var userTemplates = Templates.Templates.UserTemplatePath;
            ((ChooseTemplateView)view).Refresh(Directory.Exists(userTemplates) ? Directory.GetDirectories(userTemplates).OrderBy(d => d).ToList() : new System.Collections.Generic.List<string>());
        }
    }
}
