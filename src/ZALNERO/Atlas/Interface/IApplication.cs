namespace ZALNERO.Atlas.Interface
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// An application registered on the hub.
    /// </summary>
    public interface IApplication
    {
        string Guid { get; }

        string ApplicationName { get; }

        string HardwareName { get; }

        string Manufacturer { get; }

        string ExecutablePath { get; }

        string Argument { get; }

        bool IsEnabled { get; }

        bool IsConnected { get; }

        /// <summary>
        /// The guids of the application's modules.
        /// </summary>
        IEnumerable<string> Modules { get; }

        event EventHandler<GenericEventArgs<ApplicationAction, string[]>> ActionInvoked;

        event EventHandler<GenericEventArgs<string[]>> MessageSend;

        /// <summary>
        /// Asks the application to come forward.
        /// </summary>
        void Action();
    }
}
