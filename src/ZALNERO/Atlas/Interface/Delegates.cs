/*
 * Signatures of the adapter's events. Where the hub's events wrap their values in
 * GenericEventArgs, these pass the ids, statuses, messages and exceptions as plain parameters.
 */
namespace ZALNERO.Atlas.Interface
{
    using System;

    /// <summary>
    /// Passes the old and the new id, as the hub's CurrentPatientChanged does.
    /// </summary>
    public delegate void PropertyChangedHandler(object sender, int oldValue, int newValue);

    public delegate void ValueChangedHandler(object sender, int value);

    public delegate void StatusChangedHandler(object sender, bool status);

    public delegate void MessageReceivedHandler(object sender, string[] message);

    public delegate void BroadcastReceivedHandler(object sender, string message);

    public delegate void ApplicationStateChangedHandler(object sender, string guid);

    public delegate void ActionInvokedHandler(object sender, ApplicationAction action, string[] arguments);

    public delegate void DataChangedHandler(object sender, IHaveChanged data);

    public delegate void ExceptionReceivedHandler(Exception exception, string message);
}
