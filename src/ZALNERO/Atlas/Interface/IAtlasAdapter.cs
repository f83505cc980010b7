/*
 * Declares what an application gets from its adapter: the hub proxy, the data-service context, and
 * the rows of the current clinic, user, examiner, patient and session. Its events match the hub's
 * but are typed with the plain delegates of Delegates.cs. The example program reads
 * ConnectionError and the Current properties right after construction, guarding each Current
 * property against null.
 */
namespace ZALNERO.Atlas.Interface
{
    using System;
    using System.Threading.Tasks;
    using ZALNERO.Atlas.Adapter.DataService;

    /// <summary>
    /// The adapter as an application sees it: the hub, the data service and the current objects.
    /// </summary>
    public interface IAtlasAdapter
    {
        IApplication Application { get; set; }

        AtlasEntities Entities { get; }

        IApplicationServer Service { get; }

        bool ConnectedRemotely { get; }

        ConnectionError ConnectionError { get; }

        Patient CurrentPatient { get; }

        User CurrentUser { get; }

        Examiner CurrentExaminer { get; }

        Session CurrentSession { get; }

        Clinic CurrentClinic { get; }

        /// <summary>
        /// The only change event here that hands over both the old and the new value.
        /// </summary>
        event PropertyChangedHandler PatientChanged;

        event ValueChangedHandler ClinicChanged;

        event ValueChangedHandler ExaminerChanged;

        event ValueChangedHandler UserChanged;

        event ValueChangedHandler SessionChanged;

        event StatusChangedHandler LogonStatusChanged;

        event MessageReceivedHandler MessageReceived;

        event BroadcastReceivedHandler BroadcastReceived;

        event BroadcastReceivedHandler ApplicationListChanged;

        event ApplicationStateChangedHandler ApplicationConnected;

        event ApplicationStateChangedHandler ApplicationDisconnected;

        event ActionInvokedHandler ActionInvoked;

        event StatusChangedHandler ConnectionStatusChanged;

        event ExceptionReceivedHandler ExceptionHandler;

        event DataChangedHandler DataChanged;

        event StatusChangedHandler DatabaseConnectedChanged;

        void ClearCache();

        /// <summary>
        /// Async and blocking forms of starting another application by its guid; arguments defaults
        /// to null.
        /// </summary>
        Task StartApplicationAsync(string applicationGuid, string arguments = null);

        bool StartApplication(string applicationGuid, string arguments = null);

        bool StartPatientSelector(bool waitForPatientSelected = true);

        void DoEvents();

        void Disconnect();

        void SetCurrentUserId(int userId);

        void SetCurrentUser(User user);

        bool LogOut();

        DateTime GetDateTime();
    }
}
