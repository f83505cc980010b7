/*
 * Describes the hub as applications reach it over remoting: the current clinic, user, examiner,
 * patient and session ids, events for their changes and for applications connecting and leaving,
 * and the calls that register an application and fetch further hub interfaces.
 */
namespace ZALNERO.Atlas.Interface
{
    using System;

    /// <summary>
    /// The hub, reached over .NET Remoting.
    /// </summary>
    public interface IApplicationServer
    {
        bool Connected { get; }

        int CurrentUserId { get; set; }

        int CurrentPatientId { get; set; }

        int CurrentExaminerId { get; set; }

        int CurrentClinicId { get; }

        int CurrentSessionId { get; }

        /// <summary>
        /// Carries the old and the new patient id, where the other id events carry only the new
        /// one.
        /// </summary>
        event EventHandler<GenericEventArgs<int, int>> CurrentPatientChanged;

        event EventHandler<GenericEventArgs<int>> CurrentUserChanged;

        event EventHandler<GenericEventArgs<int>> CurrentClinicChanged;

        event EventHandler<GenericEventArgs<int>> CurrentExaminerChanged;

        event EventHandler<GenericEventArgs<int>> CurrentSessionChanged;

        event EventHandler<GenericEventArgs<bool>> LogonStatusChanged;

        event EventHandler<GenericEventArgs<bool>> ConnectionChanged;

        event EventHandler<GenericEventArgs<string>> MessageBroadCast;

        event EventHandler<GenericEventArgs<string>> ApplicationDisconnected;

        event EventHandler<GenericEventArgs<string>> ApplicationListChanged;

        event EventHandler<GenericEventArgs<IApplication>> ApplicationConnected;

        event EventHandler<GenericEventArgs<IHaveChanged>> DataChanged;

        IApplication GetApplication(string guid);

        void ConnectApplication(IApplication application);

        void DisconnectApplication(string guid);

        /// <summary>
        /// Returns the hub's object for interface T.
        /// </summary>
        T GetInterface<T>();
    }
}
