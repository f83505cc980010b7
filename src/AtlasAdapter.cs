/*
 * Connects a client application to a hub over a shared TCP remoting connection and to a data
 * service through an AtlasEntities context, taking both addresses from registry values. The
 * constructor runs a fixed chain: join the hub and subscribe to its events, build the data
 * context, read the service metadata, load the current clinic, user, examiner, session and
 * patient, register the application in the database if it is missing, and finally validate the
 * license. Hub notifications pass through GenericEventWrapper objects into the Invoke* handlers.
 * Those handlers refresh the Current* properties and re-raise public events on the scheduler
 * captured from the constructing thread. ConnectedRemotely and ConnectionError are shared state
 * written by most steps, and later steps skip their work once either records a failure. CleanUp
 * detaches every hub subscription and disconnects the application; Disconnect, a failed license
 * check and process exit all call it.
 */
namespace ZALNERO.Atlas.Adapter
{
    using System;
    using System.Collections.Generic;
    using System.Data.Services.Client;
    using System.Data.SqlClient;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Threading;
    using System.Xml;
    using DataService;
    using Interface;
    using Microsoft.Data.Edm;
    using Microsoft.Data.Edm.Csdl;
    using Microsoft.Data.Edm.Validation;
    using Microsoft.Win32;
    using Remoting;
    using ConnectionError = Interface.ConnectionError;
    using Module = DataService.Module;

    public class AtlasAdapter : IAtlasAdapter, IDisposable
    {
        /// <summary>
        /// Used to connect over TCP, to look up this application's record on the hub, and as the
        /// ApplicationId request header. CheckRegistration parses it as a Guid, so it must be a
        /// GUID string.
        /// </summary>
        private readonly string uniqueApplicationId;
        /// <summary>
        /// Captured from the constructing thread's SynchronizationContext. Execute and ExecuteAsync
        /// queue every public event on it, so subscribers run on that thread rather than on the
        /// hub's calling thread.
        /// </summary>
        private readonly TaskScheduler taskScheduler;
        /// <summary>
        /// True from the end of InitializeEvents until CleanUp finishes. It keeps hub subscriptions
        /// from being added twice, and stops CleanUp from touching wrappers that were never
        /// created.
        /// </summary>
        private bool initialized;
        private bool disposed;

        /// <summary>
        /// Stores the model information.
        /// </summary>
        private IEdmModel annotatedModel;
        /// <summary>
        /// Each wrapper sits between one remote event and one local Invoke* handler: the remote
        /// side subscribes to InvokeEvent, and the wrapper raises GenericEvent locally. They are
        /// kept as fields so CleanUp can detach exactly the same instances.
        /// </summary>
        private GenericEventWrapper<GenericEventArgs<string>> applicationListChangedWrapper;
        private GenericEventWrapper<GenericEventArgs<int, int>> patientChangedWrapper;
        private GenericEventWrapper<GenericEventArgs<int>> userChangedWrapper;
        private GenericEventWrapper<GenericEventArgs<int>> clinicChangedWrapper;
        private GenericEventWrapper<GenericEventArgs<int>> examinerChangedWrapper;
        private GenericEventWrapper<GenericEventArgs<int>> sessionChangedWrapper;
        private GenericEventWrapper<GenericEventArgs<bool>> loginStatusWrapper;
        private GenericEventWrapper<GenericEventArgs<string>> broadcastReceivedWrapper;
        private GenericEventWrapper<GenericEventArgs<string>> applicationDisconnectedWrapper;
        private GenericEventWrapper<GenericEventArgs<IApplication>> applicationConnectedWrapper;
        private GenericEventWrapper<GenericEventArgs<ApplicationAction, string[]>> applicationActionWrapper;
        private GenericEventWrapper<GenericEventArgs<string[]>> messageReceivedWrapper;
        private GenericEventWrapper<GenericEventArgs<IHaveChanged>> dataChangedWrapper;
        private GenericEventWrapper<GenericEventArgs<bool>> databaseConnectionWrapper;


        /// <summary>
        /// All connection, loading, registration and license work runs synchronously inside this
        /// constructor. CheckLicense may block here until another process exits.
        /// </summary>
        public AtlasAdapter(string uniqueApplicationId)
        {
            this.uniqueApplicationId = uniqueApplicationId;
            // Starts as None. The initialization steps only ever replace it with a specific error,
            // and Initialize stops before the service and license checks once it is no longer
            // None.
            this.ConnectionError = Interface.ConnectionError.None;

            if (SynchronizationContext.Current == null)
            {
                throw new NullReferenceException("Adapter must be initialized on startup, not in constructor. Otherwise no valid SynchronizationContext will exists.");
            }

            // TaskScheduler.FromCurrentSynchronizationContext throws when no context is set, so
            // the check above runs first to give a clearer message.
            this.taskScheduler = TaskScheduler.FromCurrentSynchronizationContext();

            this.Initialize();
        }

        /// <summary>
        /// The hub's record for this application. It is null when the hub has no entry matching
        /// uniqueApplicationId.
        /// </summary>
        public IApplication Application { get; set; }

        /// <summary>
        /// The context that can fetch and save data from and to the remote data base. The context is the class from which you
        /// fetch and save data. The context is generated based on the data base the data service is pointing at.
        /// </summary>
        public AtlasEntities Entities { get; private set; }

        /// <summary>
        /// Remote proxy from the TCP connection. The Current*Id values live on the hub, so setters
        /// used by SetCurrentUser and LogOut change them there, not locally.
        /// </summary>
        public IApplicationServer Service { get; private set; }

        /// <summary>
        /// Written by the TCP connect result, the metadata load, ConnectionLost, the hub's
        /// database-connection event, and a failed license check.
        /// </summary>
        public bool ConnectedRemotely { get; private set; }

        /// <summary>
        /// Starts as None and keeps the first error recorded during initialization.
        /// </summary>
        public ZALNERO.Atlas.Interface.ConnectionError ConnectionError { get; private set; }

        /// <summary>
        /// Loaded from Entities by the id the hub reports. It is null when no row matches, for
        /// example after LogOut sets the hub's patient id to 0.
        /// </summary>
        public Patient CurrentPatient { get; private set; }

        public User CurrentUser { get; private set; }

        public Examiner CurrentExaminer { get; private set; }

        public Session CurrentSession { get; private set; }

        public Clinic CurrentClinic { get; private set; }

        /// <summary>
        /// Public events are raised through the captured scheduler. Handlers called from the
        /// constructor find no subscribers, because no one outside can subscribe before
        /// construction returns.
        /// </summary>
        public event PropertyChangedHandler PatientChanged;

        public event ValueChangedHandler ClinicChanged;

        public event ValueChangedHandler ExaminerChanged;

        public event ValueChangedHandler UserChanged;

        public event ValueChangedHandler SessionChanged;

        public event StatusChangedHandler LogonStatusChanged;

        public event MessageReceivedHandler MessageReceived;

        public event BroadcastReceivedHandler BroadcastReceived;

        public event BroadcastReceivedHandler ApplicationListChanged;

        public event ApplicationStateChangedHandler ApplicationConnected;

        public event ApplicationStateChangedHandler ApplicationDisconnected;

        public event ActionInvokedHandler ActionInvoked;

        public event StatusChangedHandler ConnectionStatusChanged;

        public event ExceptionReceivedHandler ExceptionHandler;

        public event DataChangedHandler DataChanged;

        public event StatusChangedHandler DatabaseConnectedChanged;

        #region IDisposable Members

        /// <summary>
        /// With disposing true and not yet disposed, this disconnects the process-wide
        /// TcpClientConnection singleton and drops the data context. The finalizer path passes
        /// false and only sets the flag, touching no managed objects.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposed & disposing)
            {
                TcpClientConnection.Instance.Disconnect();
                Entities = null;
            }

            disposed = true;
        }

        public void Dispose()
        {
            this.Dispose(true);
            // The finalizer has nothing left to do once Dispose ran, so it is suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion

        ~AtlasAdapter()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// The order matters. The remote objects come first because the request headers and the
        /// current-object lookups read Service. The metadata step runs before the current objects
        /// because a failure clears ConnectedRemotely, which skips that loading. Registration needs
        /// both Entities and Application.
        /// </summary>
        private void Initialize()
        {
            this.InitializeRemoteObjects();
            this.InitializeData();
            this.InitializeMetaData();
            this.InitializeCurrentObjects();
            this.CheckRegistration();

            // On process exit, the application is disconnected from the hub if the hub still lists
            // it as connected. Any exception is swallowed, including one from a hub that is
            // already gone or a null Application, so Dispose still runs.
            AppDomain.CurrentDomain.ProcessExit += (o, e) =>
            {
                try
                {
                    if (this.Application.IsConnected)
                        this.CleanUp();
                }
                catch (Exception)
                {

                }
                this.Dispose();
            };

            // Once an error is recorded, the service-state check and the license check are
            // skipped.
            if (this.ConnectionError != Interface.ConnectionError.None)
                return;

            // A false Service.Connected on a reachable hub is recorded as the database connection
            // failing.
            if (!this.Service.Connected)
            {
                this.ConnectedRemotely = false;
                this.ConnectionError = Interface.ConnectionError.ConnectionToDatabaseFailed;
            }

            this.CheckLicense();
        }

        /// <summary>
        /// Reads ControlServiceUrl from the product's HKLM key and connects the TCP singleton. If
        /// the key is absent, Connect is not called, but the remote object is still requested. Any
        /// exception ends up as ConnectionToHubFailed. Each early return raises
        /// ConnectionStatusChanged itself, and both the normal path and the catch path reach the
        /// final raise.
        /// </summary>
        private void InitializeRemoteObjects()
        {
            this.ConnectedRemotely = false;
            try
            {
                // The 32-bit registry view makes a 64-bit process read the same values a 32-bit
                // process would.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                using var key = baseKey.OpenSubKey(@"Software\Evrovex\Atlas", RegistryKeyPermissionCheck.ReadSubTree);
                if (key != null)
                {
                    var controlServiceUrl = (string)key.GetValue("ControlServiceUrl");
                    TcpClientConnection.Instance.Connect(controlServiceUrl, this.uniqueApplicationId);
                }

                // The connection-lost handler marks the adapter as disconnected and notifies
                // subscribers. This method runs once per adapter, so the handler is added once.
                TcpClientConnection.Instance.ConnectionLost += (a, c) =>
                {
                    this.ConnectedRemotely = false;
                    this.InvokeConnectionChange();
                };

                this.Service = TcpClientConnection.Instance.GetRemoteObject<IApplicationServer>();
                this.Application = this.Service.GetApplication(this.uniqueApplicationId);
                if(this.Application is null)
                {
                    this.ConnectionError = Interface.ConnectionError.NoMatchingApplicationFoundOnHub;
                    this.InvokeConnectionChange();
                    return;
                }

                // This detects a second instance. If the hub already shows the application as
                // connected and two processes run from its executable path, the count is 2 and
                // ApplicationAlreadyRegistered is set. If only one matching process exists, the
                // count is 1 and initialization continues.
                if (this.Application.IsConnected && AtlasAdapter.CountProcessesByName(this.Application.ExecutablePath) > 1)
                {
                    this.ConnectionError = Interface.ConnectionError.ApplicationAlreadyRegistered;
                    this.InvokeConnectionChange();
                    return;
                }

                if (this.Application.IsEnabled == false)
                {
                    this.ConnectionError = Interface.ConnectionError.AppDisabled;
                    this.InvokeConnectionChange();
                    return;
                }

                // Subscribing before ConnectApplication means events the hub raises once the
                // application counts as connected already have handlers.
                this.InitializeEvents();
                this.Service.ConnectApplication(this.Application);
                // Remote connectivity is taken from the TCP state after the application has been
                // connected.
                this.ConnectedRemotely = TcpClientConnection.Instance.IsConnected;
            }
            catch (Exception)
            {
                this.ConnectedRemotely = false;
                this.ConnectionError = Interface.ConnectionError.ConnectionToHubFailed;
            }
            this.InvokeConnectionChange();
        }

        /// <summary>
        /// Hooks up 14 events in the same three steps each: create the wrapper, attach the local
        /// handler to it, then attach the wrapper to the remote event. ActionInvoked and
        /// MessageSend come from Application; all the others come from Service.
        /// </summary>
        private void InitializeEvents()
        {
            if (this.initialized)
                return;

            this.patientChangedWrapper = new GenericEventWrapper<GenericEventArgs<int, int>>();
            this.patientChangedWrapper.GenericEvent += this.InvokePatientChanged;
            this.Service.CurrentPatientChanged += this.patientChangedWrapper.InvokeEvent;

            this.userChangedWrapper = new GenericEventWrapper<GenericEventArgs<int>>();
            this.userChangedWrapper.GenericEvent += this.InvokeUserChanged;
            this.Service.CurrentUserChanged += this.userChangedWrapper.InvokeEvent;

            this.clinicChangedWrapper = new GenericEventWrapper<GenericEventArgs<int>>();
            this.clinicChangedWrapper.GenericEvent += this.InvokeClinicChanged;
            this.Service.CurrentClinicChanged += this.clinicChangedWrapper.InvokeEvent;

            this.examinerChangedWrapper = new GenericEventWrapper<GenericEventArgs<int>>();
            this.examinerChangedWrapper.GenericEvent += this.InvokeExaminerChanged;
            this.Service.CurrentExaminerChanged += this.examinerChangedWrapper.InvokeEvent;

            this.sessionChangedWrapper = new GenericEventWrapper<GenericEventArgs<int>>();
            this.sessionChangedWrapper.GenericEvent += this.InvokeSessionChanged;
            this.Service.CurrentSessionChanged += this.sessionChangedWrapper.InvokeEvent;

            this.loginStatusWrapper = new GenericEventWrapper<GenericEventArgs<bool>>();
            this.loginStatusWrapper.GenericEvent += this.InvokeLoginStatusChanged;
            this.Service.LogonStatusChanged += this.loginStatusWrapper.InvokeEvent;

            this.broadcastReceivedWrapper = new GenericEventWrapper<GenericEventArgs<string>>();
            this.broadcastReceivedWrapper.GenericEvent += this.InvokeBroadcastReceived;
            this.Service.MessageBroadCast += this.broadcastReceivedWrapper.InvokeEvent;

            this.applicationDisconnectedWrapper = new GenericEventWrapper<GenericEventArgs<string>>();
            this.applicationDisconnectedWrapper.GenericEvent += this.InvokeApplicationDisconnected;
            this.Service.ApplicationDisconnected += this.applicationDisconnectedWrapper.InvokeEvent;

            this.applicationConnectedWrapper = new GenericEventWrapper<GenericEventArgs<IApplication>>();
            this.applicationConnectedWrapper.GenericEvent += this.InvokeApplicationConnected;
            this.Service.ApplicationConnected += this.applicationConnectedWrapper.InvokeEvent;

            this.applicationListChangedWrapper = new GenericEventWrapper<GenericEventArgs<string>>();
            this.applicationListChangedWrapper.GenericEvent += this.InvokeApplicationListUpdated;
            this.Service.ApplicationListChanged += this.applicationListChangedWrapper.InvokeEvent;

            this.applicationActionWrapper = new GenericEventWrapper<GenericEventArgs<ApplicationAction, string[]>>();
            this.applicationActionWrapper.GenericEvent += this.InvokeApplicationAction;
            this.Application.ActionInvoked += this.applicationActionWrapper.InvokeEvent;

            this.messageReceivedWrapper = new GenericEventWrapper<GenericEventArgs<string[]>>();
            this.messageReceivedWrapper.GenericEvent += this.InvokeMessageReceived;
            this.Application.MessageSend += this.messageReceivedWrapper.InvokeEvent;

            this.dataChangedWrapper = new GenericEventWrapper<GenericEventArgs<IHaveChanged>>();
            this.dataChangedWrapper.GenericEvent += this.InvokeDataChanged;
            this.Service.DataChanged += this.dataChangedWrapper.InvokeEvent;

            this.databaseConnectionWrapper = new GenericEventWrapper<GenericEventArgs<bool>>();
            this.databaseConnectionWrapper.GenericEvent += this.InvokeDataBaseConnectionChanged;
            this.Service.ConnectionChanged += this.databaseConnectionWrapper.InvokeEvent;

            this.initialized = true;
        }

        /// <summary>
        /// Does the reverse of InitializeEvents. For each event, the remote side is detached first
        /// so the hub stops calling into the wrapper, then the local handler is detached and the
        /// wrapper is disposed. It does nothing if InitializeEvents never ran, for example when the
        /// hub had no matching application.
        /// </summary>
        private void CleanUp()
        {
            if (!this.initialized)
                return;

            this.Service.CurrentPatientChanged -= this.patientChangedWrapper.InvokeEvent;
            this.patientChangedWrapper.GenericEvent -= this.InvokePatientChanged;
            this.patientChangedWrapper.Dispose();

            this.Service.CurrentUserChanged -= this.userChangedWrapper.InvokeEvent;
            this.userChangedWrapper.GenericEvent -= this.InvokeUserChanged;
            this.userChangedWrapper.Dispose();

            this.Service.CurrentClinicChanged -= this.clinicChangedWrapper.InvokeEvent;
            this.clinicChangedWrapper.GenericEvent -= this.InvokeClinicChanged;
            this.clinicChangedWrapper.Dispose();

            this.Service.CurrentExaminerChanged -= this.examinerChangedWrapper.InvokeEvent;
            this.examinerChangedWrapper.GenericEvent -= this.InvokeExaminerChanged;
            this.examinerChangedWrapper.Dispose();

            this.Service.CurrentSessionChanged -= this.sessionChangedWrapper.InvokeEvent;
            this.sessionChangedWrapper.GenericEvent -= this.InvokeSessionChanged;
            this.sessionChangedWrapper.Dispose();

            this.Service.LogonStatusChanged -= this.loginStatusWrapper.InvokeEvent;
            this.loginStatusWrapper.GenericEvent -= this.InvokeLoginStatusChanged;
            this.loginStatusWrapper.Dispose();

            this.Service.MessageBroadCast -= this.broadcastReceivedWrapper.InvokeEvent;
            this.broadcastReceivedWrapper.GenericEvent -= this.InvokeBroadcastReceived;
            this.broadcastReceivedWrapper.Dispose();

            this.Service.ApplicationListChanged -= this.applicationListChangedWrapper.InvokeEvent;
            this.applicationListChangedWrapper.GenericEvent -= this.InvokeApplicationListUpdated;
            this.applicationListChangedWrapper.Dispose();

            this.Service.ApplicationDisconnected -= this.applicationDisconnectedWrapper.InvokeEvent;
            this.applicationDisconnectedWrapper.GenericEvent -= this.InvokeApplicationDisconnected;
            this.applicationDisconnectedWrapper.Dispose();

            this.Service.ApplicationConnected -= this.applicationConnectedWrapper.InvokeEvent;
            this.applicationConnectedWrapper.GenericEvent -= this.InvokeApplicationConnected;
            this.applicationConnectedWrapper.Dispose();

            this.Application.ActionInvoked -= this.applicationActionWrapper.InvokeEvent;
            this.applicationActionWrapper.GenericEvent -= this.InvokeApplicationAction;
            this.applicationActionWrapper.Dispose();

            this.Application.MessageSend -= this.messageReceivedWrapper.InvokeEvent;
            this.messageReceivedWrapper.GenericEvent -= this.InvokeMessageReceived;
            this.messageReceivedWrapper.Dispose();

            this.Service.DataChanged -= this.dataChangedWrapper.InvokeEvent;
            this.dataChangedWrapper.GenericEvent -= this.InvokeDataChanged;
            this.dataChangedWrapper.Dispose();

            this.Service.ConnectionChanged -= this.databaseConnectionWrapper.InvokeEvent;
            this.databaseConnectionWrapper.GenericEvent -= this.InvokeDataBaseConnectionChanged;
            this.databaseConnectionWrapper.Dispose();

            // After all handlers are gone, the hub is told this application left. Clearing
            // initialized lets InitializeEvents subscribe again later.
            this.Service.DisconnectApplication(this.Application.Guid);
            this.initialized = false;
        }

        /// <summary>
        /// A failure while building the context is recorded as a hub failure. For example, a
        /// missing DataServiceUrl produces an empty string, and new Uri throws UriFormatException
        /// on it.
        /// </summary>
        private void InitializeData()
        {
            try
            {
                this.CreateEntities();
            }
            catch (Exception)
            {
                this.ConnectedRemotely = false;
                this.ConnectionError = Interface.ConnectionError.ConnectionToHubFailed;
                this.InvokeConnectionChange();
            }
        }

        /// <summary>
        /// Builds a fresh data context from the DataServiceUrl registry value.
        /// IgnoreMissingProperties lets payloads carry properties the entity classes lack.
        /// IgnoreResourceNotFoundException turns a not-found response into an empty result, so the
        /// id lookups below yield null instead of throwing.
        /// </summary>
        private void CreateEntities()
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = baseKey.OpenSubKey(@"Software\Evrovex\Atlas", RegistryKeyPermissionCheck.ReadSubTree);
            var url = key?.GetValue("DataServiceUrl")?.ToString() ?? string.Empty;
            this.Entities = new AtlasEntities(new Uri(url))
                            {
                                IgnoreMissingProperties = true,
                                IgnoreResourceNotFoundException = true
                            };
            // Headers are set for each request, so every request carries the hub's current user id
            // and the settings values as they are at send time.
            this.Entities.SendingRequest += (_, e) =>
                {
                    e.RequestHeaders["CheckPermissions"] = AtlasAdapterSettings.CheckPermissions.ToString();
                    e.RequestHeaders["AutomaticLogging"] = AtlasAdapterSettings.AutomaticLogging.ToString();
                    e.RequestHeaders["ApplicationId"] = this.uniqueApplicationId;
                    e.RequestHeaders["UserId"] = this.Service.CurrentUserId.ToString();
                    e.RequestHeaders["MachineName"] = Environment.MachineName;
                };
        }

        /// <summary>
        /// Downloads the service's metadata document and parses it into annotatedModel. A
        /// successful parse returns at once. A parse failure or any exception falls through to mark
        /// the hub connection as failed; the parse errors are discarded.
        /// </summary>
        private void InitializeMetaData()
        {
            if (!this.ConnectedRemotely)
            {
                return;
            }

            try
            {
                IEnumerable<EdmError> errors;
                using var reader = XmlReader.Create(this.Entities.GetMetadataUri().AbsoluteUri);
                if (EdmxReader.TryParse(reader, out this.annotatedModel, out errors))
                {
                    return;
                }
            }
            catch (Exception)
            {
                // ignore
            }

            this.ConnectedRemotely = false;
            this.ConnectionError = Interface.ConnectionError.ConnectionToHubFailed;
        }

        /// <summary>
        /// Feeds the hub's current ids through the same handlers the hub events use, so the
        /// Current* properties are filled at startup. Any failure marks the database connection as
        /// failed.
        /// </summary>
        private void InitializeCurrentObjects()
        {
            if (!this.ConnectedRemotely)
            {
                return;
            }

            try
            {
                this.InvokeClinicChanged(this, new GenericEventArgs<int>(this.Service.CurrentClinicId));
                this.InvokeUserChanged(this, new GenericEventArgs<int>(this.Service.CurrentUserId));
                this.InvokeExaminerChanged(this, new GenericEventArgs<int>(this.Service.CurrentExaminerId));
                this.InvokeSessionChanged(this, new GenericEventArgs<int>(this.Service.CurrentSessionId));
                // The patient handler takes two values and looks up the patient by the second one;
                // 0 is passed for the first.
                this.InvokePatientChanged(this, new GenericEventArgs<int, int>(0, this.Service.CurrentPatientId));
            }
            catch (Exception)
            {
                this.ConnectedRemotely = false;
                this.ConnectionError = Interface.ConnectionError.ConnectionToDatabaseFailed;
            }
        }

        /// <summary>
        /// Discards the context together with every entity it tracks, then builds a new one with
        /// its own request headers. Creation errors are swallowed, which leaves Entities null. The
        /// Current* objects still refer to instances loaded by the discarded context.
        /// </summary>
        public void ClearCache()
        {
            // relase the last reference count
            this.Entities = null;
            try
            {
                // create a new context for a new reference count
                this.CreateEntities();
            }
            catch (Exception)
            {
                // unused
            }
        }

        /// <summary>
        /// Returns the registry Path value joined with the file name, for example "dir" and
        /// "Login.exe" give "dir\Login.exe". It returns null when the key is missing.
        /// </summary>
        private static string GetExecutablePath(string exeName)
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = baseKey.OpenSubKey(@"Software\Evrovex\Atlas", RegistryKeyPermissionCheck.ReadSubTree);
            if (key == null)
            {
                return null;
            }

            return Path.Combine(key.GetValue("Path").ToString(), exeName);
        }

        /// <summary>
        /// The task completes when Login.exe exits, or at once if the program cannot be found or no
        /// process starts. An enum value named X is passed as the argument "-X".
        /// </summary>
        public static Task ShowLoginAsync(Interface.LoginState state)
        {
            return Task.Factory.StartNew(() =>
            {
                var argument = $"-{state}";

                var path = AtlasAdapter.GetExecutablePath("Login.exe");
                // File.Exists returns false for a null path, so a missing registry key ends the
                // task without launching anything.
                if (!File.Exists(path))
                {
                    return;
                }

                var process = Process.Start(path, argument);
                if (process == null)
                {
                    return;
                }

                process.EnableRaisingEvents = true;
                process.WaitForExit();
            });
        }

        /// <summary>
        /// Runs the launch on a task. A connected application is only asked to act. Otherwise the
        /// executable is started and the task completes only when that process exits, so
        /// CheckLicense's Wait blocks for the whole lifetime of the launched program.
        /// </summary>
        public Task StartApplicationAsync(string applicationGuid, string arguments= null)
        {
            return Task.Factory.StartNew(() =>
            {
                var application = this.Service.GetApplication(applicationGuid);
                if (application == null)
                {
                    return;
                }

                // Start with the default argument
                var argument = (application.Argument ?? string.Empty) + " " + (arguments ?? string.Empty);

                if (application.IsConnected)
                {
                    application.Action();
                }
                else if (File.Exists(application.ExecutablePath))
                {
                    // When the launched program connects to the hub under this application's guid,
                    // it gets the same Action call an already running instance would get.
                    ApplicationStateChangedHandler handler = (sender, guid) =>
                    {
                        if (guid != application.Guid)
                            return;

                        application.Action();
                    };
                    this.ApplicationConnected += handler;

                    var process = Process.Start(application.ExecutablePath, argument);
                    if (process == null)
                    {
                        return;
                    }

                    process.EnableRaisingEvents = true;
                    // The temporary handler is removed only when the process exits, so it fires
                    // for every reconnect of that guid until then.
                    process.Exited += (sender, args) =>
                    {
                        this.ApplicationConnected -= handler;
                    };
                    process.WaitForExit();
                }
            });
        }

        /// <summary>
        /// Executes a program by its unique guid
        /// </summary>
        /// <param name="applicationGuid">The applications unique guid</param>
        /// <param name="arguments">The arguments supplied to the process</param>
        /// <returns>True if the application was activated or its process was started properly and false otherwise</returns>
        public bool StartApplication(string applicationGuid, string arguments = null)
        {
            var application = this.Service.GetApplication(applicationGuid);
            if (application == null)
            {
                return false;
            }

            // Start with the default argument
            var argument = (application.Argument ?? string.Empty) + " " + (arguments ?? string.Empty);
            
            // A disabled application is refused even if it is already connected, but only after
            // the argument string has been built.
            if (!application.IsEnabled)
            {
                return false;
            }

            if (application.IsConnected)
            {
                application.Action();
                return true;
            }

            if (!File.Exists(application.ExecutablePath))
            {
                return false;
            }

            // Triggers Action once the started program has connected to the hub, because it cannot
            // receive Action before then.
            ApplicationStateChangedHandler handler = (sender, guid) =>
            {
                if (guid != application.Guid)
                    return;

                application.Action();
            };
            this.ApplicationConnected += handler;

            var process = Process.Start(application.ExecutablePath, argument);
            if (process == null)
                return false;

            process.EnableRaisingEvents = true;
            process.Exited += (sender, args) =>
            {
                this.ApplicationConnected -= handler;
            };

            // Returns as soon as the process has started; it does not wait for the hub connection
            // or for Action.
            return true;
        }

        /// <summary>
        /// Picks the selector application's guid from a PatientSelector element directly under the
        /// root of Settings.xml in the hub's settings path, and falls back to the fixed guid
        /// otherwise. The waiting path polls until the current patient reference changes, the
        /// started process exits, or either connection drops, and returns whether the patient
        /// changed.
        /// </summary>
        public bool StartPatientSelector(bool waitForPatientSelected = true)
        {
            var guidPatientSelector = "521fd3b7-cdbb-45bc-a1b4-e05d2edd3a19";
            var path = Path.Combine(this.Service.GetInterface<IAtlasServiceSettings>().SettingsPath, "Settings.xml");
            if (File.Exists(path))
            {
                var doc = new XmlDocument();
                doc.Load(path);
                if (doc.DocumentElement != null)
                {
                    // Matches a file shaped like
                    // <Root><PatientSelector>guid</PatientSelector></Root>. An absent element
                    // keeps the fixed guid.
                    guidPatientSelector = doc.DocumentElement.SelectSingleNode("PatientSelector")?.InnerText ??
                                          "521fd3b7-cdbb-45bc-a1b4-e05d2edd3a19";
                }
            }

            if (!waitForPatientSelected)
            {
                return this.StartApplication(guidPatientSelector, string.Empty);
            }

            // Snapshot of the current patient, compared by reference in the loop and in the
            // result.
            var patient = this.CurrentPatient;

            var application = this.Service.GetApplication(guidPatientSelector);
            if (application == null)
                return false;

            // Captured by the Exited handler, which sets it from another thread to end the polling
            // loop.
            var exited = false;
            if (application.IsConnected)
            {
                // An already connected selector is only activated. No process is watched, so the
                // loop ends only on a patient change or a lost connection.
                application.Action();
            }
            else if (!File.Exists(application.ExecutablePath))
            {
                return false;
            }
            else
            {
                // Only the application's own Argument is passed here. If no process starts, exited
                // stays false.
                var process = Process.Start(application.ExecutablePath, application.Argument);
                if (process != null)
                {
                    process.EnableRaisingEvents = true;
                    process.Exited += (sender, args) =>
                    {
                        exited = true;
                    };
                }
            }

            // Every 300 ms the dispatcher is pumped, so work queued to this thread, including
            // event callbacks when this is the adapter's thread, runs while waiting.
            while (patient == this.CurrentPatient && !exited && this.ConnectedRemotely && this.Service.Connected)
            {
                Thread.Sleep(300);
                this.DoEvents();
            }

            // True only if a different patient object is current. Changing from a patient to none
            // also counts, because null differs from the snapshot.
            return this.CurrentPatient != patient;
        }

        /// <summary>
        /// Queues a Background-priority callback that ends the frame, then PushFrame runs the
        /// calling thread's dispatcher loop until that callback runs. Pending work with higher
        /// priority than Background is therefore processed first.
        /// </summary>
        public void DoEvents()
        {
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new DispatcherOperationCallback(f =>
                {
                    ((DispatcherFrame) f).Continue = false;
                    return null;
                }),
                frame);
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Only detaches events and leaves the hub. It does not change ConnectedRemotely or dispose
        /// the TCP connection.
        /// </summary>
        public void Disconnect()
        {
            this.CleanUp();
        }

        /// <summary>
        /// An id with no matching user gives null, and SetCurrentUser then does nothing.
        /// </summary>
        public void SetCurrentUserId(int userId)
        {
            var user = (from u in this.Entities.User
                        where u.Id == userId
                        select u).FirstOrDefault();
            this.SetCurrentUser(user);
        }

        /// <summary>
        /// Writes the user id to the hub, then loads the user's Examiner collection and makes the
        /// first examiner current. If the user has no examiner, the hub's examiner id is left
        /// unchanged. CurrentUser itself is not set here; it changes only when InvokeUserChanged
        /// runs.
        /// </summary>
        public void SetCurrentUser(User user)
        {
            if (user == null)
            {
                return;
            }

            this.Service.CurrentUserId = user.Id;

            this.Entities.TryLoadProperty(user, "Examiner", null);
            var examiner = user.Examiner.FirstOrDefault();
            if (examiner != null)
                this.Service.CurrentExaminerId = examiner.Id;
        }

        /// <summary>
        /// Resets the user, patient and examiner ids on the hub to 0, while the clinic and session
        /// stay. It always returns true.
        /// </summary>
        public bool LogOut()
        {
            this.Service.CurrentUserId = 0;
            this.Service.CurrentPatientId = 0;
            this.Service.CurrentExaminerId = 0;
            return true;
        }

        /// <summary>
        /// Reads the database server's clock through the hub's connection string. It falls back to
        /// the local clock when opening fails with a SqlException or the query returns no row;
        /// other exceptions propagate.
        /// </summary>
        public DateTime GetDateTime()
        {
            using (var connection = new SqlConnection(this.Service.GetInterface<IAtlasServiceSettings>().DsnString))
            {
                try
                {
                    connection.Open();
                }
                catch (SqlException)
                {
                    return DateTime.Now;
                }

                using (var sqlCommand = new SqlCommand("select GetDate() as date;", connection))
                {
                    var reader = sqlCommand.ExecuteReader();
                    if (!reader.Read())
                        return DateTime.Now;
                    return reader.GetDateTime(0);
                }
            }
        }

        /// <summary>
        /// If the license is invalid or blocked, this starts the application with the fixed guid,
        /// blocks until it exits, and validates once more. Example: invalid first and valid after
        /// that program closes means initialization finishes normally. Still failing sets
        /// LicenseTimeout, leaves the hub and marks the adapter disconnected.
        /// </summary>
        private void CheckLicense()
        {
            var iLicense = this.Service.GetInterface<ILicense>();
            var licenseResult = iLicense.ValidateLicense();

            if (licenseResult.State != LicenseState.Valid || licenseResult.IsBlocked)
            {
                this.StartApplicationAsync("C9D33F97-4005-467E-BADB-74C59A761BA7").Wait();
                licenseResult = iLicense.ValidateLicense();
            }

            if (licenseResult.State != LicenseState.Valid || licenseResult.IsBlocked)
            {
                this.ConnectionError = Interface.ConnectionError.LicenseTimeout;
                this.CleanUp();
                this.ConnectedRemotely = false;
            }
        }

        /// <summary>
        /// Makes sure the database has an Application row for this guid and does nothing if one
        /// exists. Otherwise it builds the row from the hub's record and links each module guid the
        /// hub lists. Unknown modules get a new row named "UNKNOWN". Everything is sent in one
        /// SaveChanges call.
        /// </summary>
        private void CheckRegistration()
        {
            if (this.Entities == null || this.ConnectionError != Interface.ConnectionError.None)
            {
                return;
            }

            // uniqueApplicationId must parse as a GUID. A FormatException is caught neither here
            // nor in Initialize, so it leaves the constructor.
            var application = (from a in this.Entities.Application where a.Guid == Guid.Parse(this.uniqueApplicationId) select a).FirstOrDefault();
            if (application != null)
            {
                return;
            }

            application = new Application()
                          {
                              Guid = Guid.Parse(this.Application.Guid),
                              HardwareName = this.Application.HardwareName,
                              Manufacturer = this.Application.Manufacturer,
                              SoftwareName = this.Application.ApplicationName,
                              Version = string.Empty
                          };
            this.Entities.AddToApplication(application);

            // A null or empty module list skips linking, and only the application row is saved.
            if (this.Application.Modules?.Any() ?? false)
            {
                foreach (var modGuid in this.Application.Modules)
                {
                    var module = (from modDb in this.Entities.Module where modDb.Guid == Guid.Parse(modGuid) select modDb).FirstOrDefault();
                    if (module == null)
                    {
                        module = new Module()
                                 {
                                     ModuleName = "UNKNOWN",
                                     Guid = Guid.Parse(modGuid)
                                 };
                        this.Entities.AddToModule(module);
                    }

                    application.Modules.Add(module);
                    // Adding to the Modules collection only changes the local object. AddLink
                    // tells the context to send the relation to the service on SaveChanges.
                    this.Entities.AddLink(application, "Modules", module);
                }
            }

            this.Entities.SaveChanges();
        }

        private static int CountProcessesByName(string filename)
        {
            // Uses WMI and matches the full executable path ignoring case, as Windows paths do.
            // Processes whose path cannot be read report null and never match.
            using var searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId, ExecutablePath FROM Win32_Process");
            using var results = searcher.Get();
            // When the hub's path is this process's own executable, this process is included, so a
            // count of 1 means no other instance.
            return results.Cast<System.Management.ManagementObject>().Count(m => string.Equals((string)m["ExecutablePath"], filename, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// OverwriteChanges makes server values replace the tracked Sessions, and the previous
        /// merge option is restored in finally so other queries keep their behaviour.
        /// AutoReloadSessions switches this off. Callers queue it on the adapter's scheduler, as the
        /// hub calls in on its own threads and the context is not thread-safe.
        /// </summary>
        private void RefreshCurrentPatientSessions()
        {
            if (!AtlasAdapterSettings.AutoReloadSessions)
            {
                return;
            }

            // The option in effect before the reload is kept so the finally block can put it back.
            var option = this.Entities.MergeOption;

            try
            {
                this.Entities.MergeOption = MergeOption.OverwriteChanges;
                this.Entities.TryLoadProperty(this.CurrentPatient, "Sessions", null);
            }
            finally
            {
                this.Entities.MergeOption = option;
            }
        }

        #region Event Invocation
        /// <summary>
        /// Forwards only the connected application's guid. StartApplication's temporary handlers
        /// compare this guid to decide whether to call Action.
        /// </summary>
        private void InvokeApplicationConnected(object sender, GenericEventArgs<IApplication> e)
        {
            if (this.ApplicationConnected == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.ApplicationConnected(this, e.Parameter.Guid);
            });
        }

        private void InvokeApplicationDisconnected(object sender, GenericEventArgs<string> e)
        {
            if (this.ApplicationDisconnected == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.ApplicationDisconnected(this, e.Parameter);
            });
        }

        /// <summary>
        /// This is the only forwarder that uses Execute. The hub's calling thread waits until the
        /// broadcast subscribers have run on the scheduler thread.
        /// </summary>
        private void InvokeBroadcastReceived(object sender, GenericEventArgs<string> e)
        {
            if (this.BroadcastReceived == null)
                return;

            this.Execute(() =>
            {
                this.BroadcastReceived(this, e.Parameter);
            });
        }

        private void InvokeMessageReceived(object sender, GenericEventArgs<string[]> e)
        {
            if (this.MessageReceived == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.MessageReceived(this, e.Parameter);
            });
        }

        /// <summary>
        /// Reloads the current patient's sessions only when the change names that patient, its
        /// PermissionObjectId is 128 and its Crud is not 2. Example: patient 5 is current and a
        /// change arrives for patient 5 with 128 and Crud 1, so a reload is queued; with Crud 2 it
        /// is not. With no current patient, the null comparison is false.
        /// </summary>
        private void InvokeDataChanged(object sender, GenericEventArgs<IHaveChanged> e)
        {
            var change = e.Parameter;

            if (this.CurrentPatient?.Id == change.PatientId && change.PermissionObjectId == 128 && change.Crud != 2)
            {
                this.ExecuteAsync(this.RefreshCurrentPatientSessions);
            }

            if (this.DataChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.DataChanged(this, e.Parameter);
            });
        }

        /// <summary>
        /// The lookup runs on the thread that raised the hub event, not on the scheduler. The event
        /// fires only when the resulting object reference differs. An id with no row gives null, so
        /// repeating an unknown id raises nothing further.
        /// </summary>
        private void InvokeSessionChanged(object sender, GenericEventArgs<int> e)
        {
            var newSession = (from s in this.Entities.Session
                              where s.Id == e.Parameter
                              select s).FirstOrDefault();

            if (this.CurrentSession == newSession)
                return;

            this.CurrentSession = newSession;

            if (this.SessionChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.SessionChanged(this, e.Parameter);
            });
        }

        /// <summary>
        /// Follows the same lookup, compare and raise steps as the session handler, keyed by
        /// examiner id.
        /// </summary>
        private void InvokeExaminerChanged(object sender, GenericEventArgs<int> args)
        {
            var newExaminer = (from e in this.Entities.Examiner
                               where e.Id == args.Parameter
                               select e).FirstOrDefault();
            if (this.CurrentExaminer == newExaminer)
                return;
            this.CurrentExaminer = newExaminer;

            if (this.ExaminerChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.ExaminerChanged(this, args.Parameter);
            });
        }

        /// <summary>
        /// Follows the same steps for the clinic. The event forwards the hub's id even when no
        /// clinic row matched and CurrentClinic became null.
        /// </summary>
        private void InvokeClinicChanged(object sender, GenericEventArgs<int> e)
        {
            var newClinic = (from c in this.Entities.Clinic
                             where c.Id == e.Parameter
                             select c).FirstOrDefault();

            if (this.CurrentClinic == newClinic)
                return;

            this.CurrentClinic = newClinic;

            if (this.ClinicChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.ClinicChanged(this, e.Parameter);
            });
        }

        /// <summary>
        /// ConnectedRemotely is read when the queued action runs, not when it is queued, so
        /// subscribers see the latest value.
        /// </summary>
        private void InvokeConnectionChange()
        {
            if (this.ConnectionStatusChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.ConnectionStatusChanged(this, this.ConnectedRemotely);
            });
        }

        /// <summary>
        /// Forwards both values of the application action: the action and its string arguments.
        /// </summary>
        private void InvokeApplicationAction(object sender, GenericEventArgs<ApplicationAction, string[]> e)
        {
            if (this.ActionInvoked == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.ActionInvoked(this, e.Parameter, e.Parameter2);
            });
        }

        /// <summary>
        /// Follows the same steps for the user. SetCurrentUser relies on this handler to update
        /// CurrentUser after the hub's id changes.
        /// </summary>
        private void InvokeUserChanged(object sender, GenericEventArgs<int> e)
        {
            var newUser = (from c in this.Entities.User
                           where c.Id == e.Parameter
                           select c).FirstOrDefault();
            if (this.CurrentUser == newUser)
                return;
            this.CurrentUser = newUser;

            if (this.UserChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.UserChanged(this, e.Parameter);
            });
        }

        /// <summary>
        /// Forwards the hub's logon status unchanged and sets no local state.
        /// </summary>
        private void InvokeLoginStatusChanged(object sender, GenericEventArgs<bool> e)
        {
            if (this.LogonStatusChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.LogonStatusChanged(this, e.Parameter);
            });
        }

        /// <summary>
        /// The patient is looked up by the second value. After a change, a session reload is queued
        /// even when the new patient is null, and that method checks the setting. The public event
        /// receives both values.
        /// </summary>
        private void InvokePatientChanged(object sender, GenericEventArgs<int, int> e)
        {
            var newPatient = (from c in this.Entities.Patient
                              where c.Id == e.Parameter2
                              select c).FirstOrDefault();
            if (this.CurrentPatient == newPatient)
                return;
            this.CurrentPatient = newPatient;

            this.ExecuteAsync(this.RefreshCurrentPatientSessions);

            if (this.PatientChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.PatientChanged(this, e.Parameter, e.Parameter2);
            });
        }

        /// <summary>
        /// ConnectedRemotely takes the hub's database status before subscribers run, which also
        /// ends StartPatientSelector's polling when it becomes false.
        /// </summary>
        private void InvokeDataBaseConnectionChanged(object sender, GenericEventArgs<bool> e)
        {
            this.ConnectedRemotely = e.Parameter;
            if (this.DatabaseConnectedChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.DatabaseConnectedChanged(this, e.Parameter);
            });
        }

        /// <summary>
        /// Forwards the hub's string for the application-list change unchanged.
        /// </summary>
        private void InvokeApplicationListUpdated(object sender, GenericEventArgs<string> e)
        {
            if (this.ApplicationListChanged == null)
                return;

            this.ExecuteAsync(() =>
            {
                this.ApplicationListChanged(this, e.Parameter);
            });
        }

        #endregion / Event Invocation

        #region TaskScheduling

        /// <summary>
        /// Queues the action on the captured scheduler and waits for it. An exception inside the
        /// action faults the task, and Wait rethrows it as an AggregateException. With a debugger
        /// attached the catch breaks into it; otherwise the error goes to ExceptionHandler with the
        /// action's method name.
        /// </summary>
        private void Execute(Action action)
        {
            try
            {
                var task = Task.Factory.StartNew(() => action?.Invoke(), CancellationToken.None, TaskCreationOptions.None, this.taskScheduler);
                task.Wait();
                if (task.IsFaulted)
                    throw new AggregateException(new[] { task.Exception });
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                else
                {
                    this.ExceptionHandler?.Invoke(ex, "Error invoking action: " + action.Method.Name);
                }
            }
        }

        /// <summary>
        /// Queues the action without waiting. Exceptions thrown by subscribers are swallowed inside
        /// the task, so they never reach ExceptionHandler. The outer catch only sees failures that
        /// occur while queuing the task.
        /// </summary>
        private void ExecuteAsync(Action action)
        {
            try
            {
                var task = Task.Factory.StartNew(() =>
                                                 {
                                                     try
                                                     {
                                                         action?.Invoke();
                                                     }
                                                     catch (Exception)
                                                     {
                                                        // supress
                                                     }
                                                 }, CancellationToken.None, TaskCreationOptions.None, this.taskScheduler);
                if (task.IsFaulted)
                    throw new AggregateException(new[] { task.Exception });
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                {
                    Debugger.Break();
                }
                else
                {
                    this.ExceptionHandler?.Invoke(ex, "Error invoking action: " + action.Method.Name);
                }
            }
        }

        #endregion / TaskScheduling
    }
}
