/*
 * Runs the app's UI state machine as a Unity component. On Start it loads settings, builds one
 * long-lived SharedData object and creates the persistent header, footer and project-list
 * controllers. It then fills a table from each State to its controller and listens for transition
 * requests from any controller. A transition calls OnExit on the current controller and OnEnter on
 * the target, then stores the new state's number in the settings. SharedData also owns the local
 * server that reports Unity projects connecting and disconnecting, and keeps the set of their
 * names.
 */
using System;
using System.Collections.Generic;
using VRC.PackageManagement.UI;
using UnityEngine;
using VRC.PackageManagement.Core;
using VRC.PackageManagement.FSM.Controllers.Persistent;
using Serilog;
using System.Net;
using Newtonsoft.Json.Linq;
using Semver;

namespace VRC.PackageManagement.FSM
{
    public partial class StateManager : MonoBehaviour
    {
        
        public WelcomeView welcomeView;
        public HeaderView headerView;
        public FooterView footerView;
        public ChooseTemplateView chooseTemplateView;
        public NewOrExistingView newOrExistingView;
        public NewProjectSetupView newProjectSetupView;
        public ManageProjectPackagesView manageProjectPackagesView;
        public SettingsView settingsView;
        public ModalDialog modalDialog;
        public DocsView docsView;
        public ToolsView toolsView;
        public RequirementsView requirementsView;

        /// <summary>
        /// Maps each State to the one controller instance that handles it; filled once in Start and
        /// read by TransitionTo, so it must exist before any transition runs.
        /// </summary>
        private Dictionary<State, StateControllerBase> _lookup;

        private StateControllerBase _currentState;

        private Settings _settings;
        private SharedData _data;

        // Lives for app lifecycle
        public class SharedData {
            public string chosenTemplatePath;
            public IVRCPackageProvider provider;
            public IVRCPackageProvider providerOfficial;
            public IVRCPackageProvider providerCurated;
            public IVRCPackageProvider providerUser;

            /// <summary>
            /// Raised after the connected-project set is updated, for connects and disconnects
            /// alike, including ones that were only logged as duplicates or unknown.
            /// </summary>
            public Action<UnityWindowServer.ProjectConnectedResult> OnProjectConnected;

            private UnityWindowServer _server;
            
            private bool _requirementsAreMet;

            // Header Controller
            public VRC.PackageManagement.FSM.Controllers.Persistent.Header header;
            public FSM.Controllers.Persistent.Footer footer;
            public UI.NewOrExisting projectListController;

            public string urlToLoad;
            public string sdkUnityVersion;
            public IReadOnlyCollection<string> connectedProjects { get { return _connectedProjects; } }
            HashSet<string> _connectedProjects = new HashSet<string>();
            public event Action<bool> OnRequirementsMet;
            public string newProjectPath = "";
            public string targetProjectPath = "";


            /// <summary>
            /// The setter raises OnRequirementsMet on every assignment, even when the value does
            /// not change; a listener sees only assignments made after it subscribes.
            /// </summary>
            public bool RequirementsAreMet { 
                get {
                    return _requirementsAreMet;
                }
                
                set {
                    _requirementsAreMet = value;
                    OnRequirementsMet?.Invoke(value);
                }
            }

            public SharedData()
            {
                // Creates the local project server on the default port and routes its connection
                // events into the connected-project set.
                _server = new UnityWindowServer(UnityWindowServer.DEFAULT_PORT);
                _server.OnProjectConnected += HandleProjectConnected;

                // The config is fetched synchronously with WebClient, so construction, and Start
                // with it, waits on the network.
                using (var webclient = new WebClient())
                {
                    string vrcsdkconfig = null;
                    // check remote file exists
                    if (RemoteFileExists(VCC.VendorUrl + "/api/1/config"))
                        vrcsdkconfig = webclient.DownloadString(VCC.VendorUrl + "/api/1/config");
                    // A missing or blank response only logs a warning, and sdkUnityVersion then
                    // stays null.
                    if (string.IsNullOrWhiteSpace(vrcsdkconfig))
                    {
                        VRCLogger.LogWarning("Could not get WeldaRia SDK Config");
                    }
                    else
                    {
                        try
                        {
                            // JObject.Parse throws on text that is not a JSON object; the catch
                            // below turns that into a warning, again leaving sdkUnityVersion null.
                            var vrcsdkconfigobj = JObject.Parse(vrcsdkconfig);
                            if (!vrcsdkconfigobj.ContainsKey("sdkUnityVersion"))
                            {
                                VRCLogger.LogWarning("Could not find SDK Unity Version from remote config.");
                            }
                            else
                            {
                                // For a string token, ToString yields the bare text without JSON
                                // quotes.
                                sdkUnityVersion = vrcsdkconfigobj["sdkUnityVersion"].ToString();
                            }
                        }
                        catch (Exception e)
                        {
                            VRCLogger.LogWarning("Could not decode SDK Config Object: " + e.Message);
                        }
                    }
                }
            }

            private void HandleProjectConnected(UnityWindowServer.ProjectConnectedResult result)
            {
                // Keeps _connectedProjects a set of names: a duplicate connect or an unknown
                // disconnect only logs a warning and leaves the set unchanged. For example, two
                // connects for "A" leave one "A", a later disconnect removes it, and a second
                // disconnect just warns.
                if (result.isConnected)
                {
                    // Quick error handing if we try to add the project but its already there
                    if(_connectedProjects.Contains(result.projectName))
                    {
                        VRCLogger.LogWarning($"Trying to add {result.projectName} but it's already connected");
                    }
                    else
                    {
                        _connectedProjects.Add(result.projectName);
                    }
                }
                else
                {
                    // Quick error handling if we try to remove project name, but its already gone
                    if(!_connectedProjects.Contains(result.projectName))
                    {
                        VRCLogger.LogWarning($"Trying to remove {result.projectName} but it's not connected");
                    }
                    else
                    {
                        _connectedProjects.Remove(result.projectName);
                    }
                }
                
                OnProjectConnected?.Invoke(result);
            }

            /// <summary>
            /// On destroyed, this will clean up the Unity Window Server
            /// </summary>
            ~SharedData()
            {
                if(_server != null)
                {
                    _server.OnProjectConnected -= HandleProjectConnected;
                    _server.Dispose();
                }
            }
        }
 
        /// <summary>
        /// Represents all possible UI states.
        /// States have lookup dictionaries
        /// </summary>
        [Serializable]
        public enum State {
            /// <summary>
            /// States are saved by number in settings.lastUIState, so the order of these members is
            /// part of the saved settings.
            /// </summary>
            Welcome,
            NewOrExisting,
            NewProjectSetup,
            ChooseTemplate,
            ManageProjectPackages,
            Settings,
            Docs,
            Tools,
            Requirements
        }

        private void Awake()
        {
            // Awake runs before Start, so analytics are set up before any controller is built.
            Analytics.Initialize();
        }

        private void Start()
        {

            _settings = Settings.Load(null);
            
            Utilities.ApplyWindowSize();
            
            _data = new SharedData();

            _data.providerOfficial = Repos.Official;
            _data.providerCurated = Repos.Curated;
            // The official repository is the initial active provider.
            _data.provider = _data.providerOfficial;

            // Set before the header exists, so the header reads this first value directly in its
            // constructor rather than through the event.
            _data.RequirementsAreMet = UI.Requirements.RequirementsAreMet();

            // Order matters. The footer must exist before its readout is handed to the logger
            // below. The project list controller is built here so that one instance serves as both
            // data.projectListController and the NewOrExisting entry of the table.
            _data.header = new FSM.Controllers.Persistent.Header(_settings, headerView, _data);
            _data.footer = new FSM.Controllers.Persistent.Footer(_settings, footerView, _data);
            _data.projectListController = new NewOrExisting(_settings, newOrExistingView, _data);


            // Initializes the static modal helper that the header's update flow uses.
            FSM.Controllers.Persistent.Modal.Initialize(modalDialog);

            VRCLogger.SetupUnityLogsAndField(_data.footer.Readout);
            VRCLibLogger.DeleteOldLogFiles();

            // Setup all views
            _lookup = new Dictionary<State, StateControllerBase> {
                {State.Welcome, new Welcome(_settings, welcomeView, _data) },
                {State.ChooseTemplate, new ChooseTemplate(_settings, chooseTemplateView, _data) },
                {State.NewOrExisting, _data.projectListController },
                {State.NewProjectSetup, new NewProjectSetup(_settings, newProjectSetupView, _data) },
                {State.ManageProjectPackages, new ManageProjectPackages(_settings, manageProjectPackagesView, _data) },
                {State.Settings, new SettingsController(_settings, settingsView, _data) },
                {State.Docs, new Docs(_settings, docsView, _data) },
                {State.Tools, new UI.Tools(_settings, toolsView, _data) },
                {State.Requirements, new UI.Requirements(_settings, requirementsView, _data) }
            };

            // listen to transition requests
            StateControllerBase.OnTransitionRequest += TransitionTo;

            // Start at the requirements view
            if (!_data.RequirementsAreMet)
            {
                TransitionTo(State.Requirements);
            }
            else
            {
                TransitionTo(State.Requirements);
            }
        }

        /// <summary>
        /// A state absent from the table is ignored: the current controller stays and nothing is
        /// saved. Otherwise the old controller exits before the new one enters; _currentState is
        /// null only on the first transition. The state is saved as its enum number, for example 6
        /// for Docs.
        /// </summary>
        public void TransitionTo(State state) {
            StateControllerBase target;
            if (_lookup.TryGetValue(state, out target)) {
                if (_currentState != null) _currentState.OnExit();
                _currentState = target;
                target.OnEnter();

                _settings.lastUIState = (int)state;
                _settings.Save();
            }
        }


        private void OnDestroy()
        {
            // Clears the header and footer references on the shared data, then unhooks
            // TransitionTo from the static event, which would otherwise keep calling this
            // destroyed component.
            if (_data != null)
            {
                _data.header = null;
                _data.footer = null;
            }

            // remove listener for changing state, since this is OnDestroy
            StateControllerBase.OnTransitionRequest -= TransitionTo;
        }
    }
}
