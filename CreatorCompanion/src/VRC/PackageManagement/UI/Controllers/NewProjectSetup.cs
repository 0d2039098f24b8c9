/*
 * Lets the user name a new project, choose its parent folder and make it from the template stored
 * in shared data. The target path is the folder plus the name, shown live as either field changes.
 * Making the project copies the template and installs its packages on a pool thread behind a
 * curtain. Back on the main thread, it lists the project, remembers the folder and moves to the
 * package screen.
 */
using System.IO;
using System.Threading.Tasks;
using SFB;
using VRC.PackageManagement.FSM;

namespace VRC.PackageManagement.UI
{
    /// <summary>
    /// Names a new project, picks its folder and makes it from the chosen template.
    /// </summary>
    public class NewProjectSetup : StateControllerBase
    {
        public const string DefaultProjectName = "New Project";
        NewProjectSetupView _view;

        public NewProjectSetup(Settings settings, NewProjectSetupView view, StateManager.SharedData data) : base(settings, view, data)
        {
            _view = view;
            _view.projectNameField.onValueChanged.AddListener(_ => UpdateProjectPath());
            _view.projectFolderField.onValueChanged.AddListener(_ => UpdateProjectPath());
            _view.chooseFolderButton.onClick.AddListener(OnChooseFolderClicked);
            _view.makeProjectButton.onClick.AddListener(OnMakeProjectClicked);
        }

        /// <summary>
        /// Folder D:\Work with the name New Project gives D:\Work\New Project.
        /// </summary>
        string ProjectPath { get { return Path.Combine(_view.projectFolderField.text, _view.projectNameField.text); } }

        public override void OnEnter()
        {
            base.OnEnter();
            _view.ShowCurtain(false);
            var manifest = Templates.Templates.GetManifestInDir(data.chosenTemplatePath);
            // Falls back to the template folder's name when the template has no readable manifest
            // or no display name.
            _view.projectTemplateText.text = manifest?.displayName ?? new DirectoryInfo(data.chosenTemplatePath).Name;
            _view.projectNameField.text = DefaultProjectName;
            // Setting these texts raises onValueChanged, which updates the path preview.
            _view.projectFolderField.text = settings.defaultProjectPath;
        }

        void UpdateProjectPath()
        {
            _view.projectPathText.text = ProjectPath;
        }

        void OnChooseFolderClicked()
        {
            var response = StandaloneFileBrowser.OpenFolderPanel("Choose Project Folder", _view.projectFolderField.text, false);
            if (response.Length > 0)
            {
                _view.projectFolderField.text = response[0];
            }
        }

        /// <summary>
        /// Copies the template to the target, installs the packages that it names, lists the
        /// project and opens it.
        /// </summary>
        async void OnMakeProjectClicked()
        {
            // Read before the await, so later edits to the fields don't change this run.
            var folder = _view.projectFolderField.text;
            var target = ProjectPath;
            if (string.IsNullOrWhiteSpace(_view.projectNameField.text) || string.IsNullOrWhiteSpace(folder))
            {
                VRCLogger.LogWarning("The project needs a name and a folder");
                return;
            }
            if (Directory.Exists(target) || File.Exists(target))
            {
                VRCLogger.LogWarning(target + " exists already");
                return;
            }
            _view.ShowCurtain(true);
            var template = data.chosenTemplatePath;
            // Only the official and curated repositories are used; user package folders are not.
            var providers = new[] { data.providerOfficial, data.providerCurated };
            var resolved = await Task.Run(() =>
            {
                VRCLogger.LogInfo($"Making {target} from {template}");
                Utilities.CopyDirectory(template, target);
                return new UnityProject(target).ResolveVPMManifest(providers);
            });
            // The project is kept, listed and opened even when some packages failed to install.
            if (!resolved)
            {
                VRCLogger.LogWarning("Not every package of the template could be installed");
            }
            data.projectListController.AddProject(Path.GetFullPath(target));
            // The chosen parent folder becomes the default for the next project.
            settings.defaultProjectPath = folder;
            settings.Save();
            data.targetProjectPath = Path.GetFullPath(target);
            _view.ShowCurtain(false);
            TransitionTo(StateManager.State.ManageProjectPackages);
        }
    }
}
