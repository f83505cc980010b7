// Stand-in for the suite's hub: the IApplicationServer that applications reach over .NET Remoting,
// its registered applications, its settings and its licence interface (a licence server's stand-in,
// which always refuses).
namespace ZALNERO.Atlas.Hub
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using ZALNERO.Atlas.Interface;

    public class ApplicationServer : MarshalByRefObject, IApplicationServer
    {
        internal static DataServiceHost DataService;
        internal static ServiceSettings Settings;
        internal static List<HubApplication> Applications;
        internal static int ClinicId, UserId, ExaminerId, PatientId, SessionId;

        public event EventHandler<GenericEventArgs<int, int>> CurrentPatientChanged;

        public event EventHandler<GenericEventArgs<int>> CurrentUserChanged;

        public event EventHandler<GenericEventArgs<int>> CurrentClinicChanged;

        public event EventHandler<GenericEventArgs<int>> CurrentExaminerChanged;

        public event EventHandler<GenericEventArgs<int>> CurrentSessionChanged;

        public event EventHandler<GenericEventArgs<bool>> LogonStatusChanged;

        public event EventHandler<GenericEventArgs<bool>> ConnectionChanged;

        public event EventHandler<GenericEventArgs<string>> MessageBroadCast;

        public event EventHandler<GenericEventArgs<string>> ApplicationDisconnected;

        public event EventHandler<GenericEventArgs<string>> ApplicationListChanged;

        public event EventHandler<GenericEventArgs<IApplication>> ApplicationConnected;

        public event EventHandler<GenericEventArgs<IHaveChanged>> DataChanged;

        public bool Connected => DataService.IsListening;

        public int CurrentClinicId => ClinicId;

        public int CurrentSessionId => SessionId;

        public int CurrentUserId
        {
            get => UserId;
            set => Events.Raise(ref this.CurrentUserChanged, this, new GenericEventArgs<int>(UserId = value));
        }

        public int CurrentExaminerId
        {
            get => ExaminerId;
            set => Events.Raise(ref this.CurrentExaminerChanged, this, new GenericEventArgs<int>(ExaminerId = value));
        }

        public int CurrentPatientId
        {
            get => PatientId;
            set
            {
                var old = PatientId;
                PatientId = value;
                Events.Raise(ref this.CurrentPatientChanged, this, new GenericEventArgs<int, int>(old, value));
            }
        }

        public IApplication GetApplication(string guid)
        {
            return Applications.FirstOrDefault(a => a.Guid == guid);
        }

        public void ConnectApplication(IApplication application)
        {
            var registered = Applications.First(a => a.Guid == application.Guid);
            registered.IsConnected = true;
            Events.Raise(ref this.ApplicationConnected, this, new GenericEventArgs<IApplication>(registered));
        }

        public void DisconnectApplication(string guid)
        {
            Applications.First(a => a.Guid == guid).IsConnected = false;
            Events.Raise(ref this.ApplicationDisconnected, this, new GenericEventArgs<string>(guid));
        }

        public T GetInterface<T>()
        {
            object result = null;
            if (typeof(T) == typeof(IAtlasServiceSettings))
                result = Settings;
            else if (typeof(T) == typeof(ILicense))
                result = new License();
            return (T)result;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class HubApplication : MarshalByRefObject, IApplication
    {
        public HubApplication(XElement application)
        {
            this.Guid = (string)application.Attribute("Guid");
            this.ApplicationName = (string)application.Attribute("ApplicationName");
            this.HardwareName = (string)application.Attribute("HardwareName");
            this.Manufacturer = (string)application.Attribute("Manufacturer");
            this.ExecutablePath = (string)application.Attribute("ExecutablePath");
            this.Argument = (string)application.Attribute("Argument");
            this.IsEnabled = (bool)application.Attribute("IsEnabled");
            this.Modules = ((string)application.Attribute("Modules") ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        public event EventHandler<GenericEventArgs<ApplicationAction, string[]>> ActionInvoked;

        public event EventHandler<GenericEventArgs<string[]>> MessageSend;

        public string Guid { get; }

        public string ApplicationName { get; }

        public string HardwareName { get; }

        public string Manufacturer { get; }

        public string ExecutablePath { get; }

        public string Argument { get; }

        public bool IsEnabled { get; }

        public bool IsConnected { get; set; }

        public IEnumerable<string> Modules { get; }

        public void Action()
        {
            Events.Raise(ref this.ActionInvoked, this, new GenericEventArgs<ApplicationAction, string[]>(ApplicationAction.Activate, new string[0]));
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    public class ServiceSettings : MarshalByRefObject, IAtlasServiceSettings
    {
        public ServiceSettings(string settingsPath, string dsnString)
        {
            this.SettingsPath = settingsPath;
            this.DsnString = dsnString;
        }

        public string SettingsPath { get; }

        public string DsnString { get; }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// Stands in for the licence server: every check is refused.
    /// </summary>
    public class License : MarshalByRefObject, ILicense
    {
        public LicenseResult ValidateLicense()
        {
            return new LicenseResult { State = LicenseState.Invalid, IsBlocked = true };
        }
    }

    internal static class Events
    {
        /// <summary>
        /// Calls each subscriber in turn. One that cannot be reached any more (its process ended or
        /// its wrapper was disposed) is dropped, and the others are still called.
        /// </summary>
        public static void Raise<T>(ref EventHandler<T> handler, object sender, T args)
        {
            foreach (var subscriber in handler?.GetInvocationList().Cast<EventHandler<T>>() ?? Enumerable.Empty<EventHandler<T>>())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception)
                {
                    handler -= subscriber;
                }
            }
        }
    }
}
