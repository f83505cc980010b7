namespace ZALNERO.Atlas.Interface
{
    using System;
    using System.Runtime.Remoting;

    /// <summary>
    /// The target of the hub's event calls: the hub holds a reference to this object and calls
    /// InvokeEvent across remoting, which raises GenericEvent in this process.
    /// </summary>
    public class GenericEventWrapper<T> : MarshalByRefObject, IDisposable
    {
        public event EventHandler<T> GenericEvent;

        public void InvokeEvent(object sender, T e)
        {
            this.GenericEvent?.Invoke(sender, e);
        }

        /// <summary>
        /// Lives until it is disposed, however long the hub waits between two events.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            this.GenericEvent = null;
            RemotingServices.Disconnect(this);
        }
    }
}
