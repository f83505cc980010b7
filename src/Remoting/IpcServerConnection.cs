using System;
using System.Collections;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;

namespace ZALNERO.Atlas.Adapter.Remoting
{
   #region IpcServerConnection class

   /// <summary>
   /// Process-wide IPC host for .NET Remoting, reached through Instance. Start must succeed before
   /// Host registers anything.
   /// </summary>
   public class IpcServerConnection
   {
      #region InstanceType enumeration

      /// <summary>
      /// Enumeration for the instance type of the remote object.
      /// </summary>
      public enum InstanceType
      {
         /// <summary>
         /// Singleton: one object serves every call.
         /// </summary>
         Singleton,
         /// <summary>
         /// SingleCall: a new object is created for each call.
         /// </summary>
         SingleCall
      }

      #endregion

      #region Constructors & Destructors

      protected IpcServerConnection() => IsRunning = false;

      #endregion

      #region Public Properties

      /// <summary>
      /// Singleton property.
      /// </summary>
      public static IpcServerConnection Instance => serverConnection ?? ( serverConnection = new IpcServerConnection() );

      /// <summary>
      /// Is the server running.
      /// </summary>
      public bool IsRunning { get; private set; }

      /// <summary>
      /// Gets the underlying IPC channel.
      /// </summary>
      public IpcChannel Channel { get; private set; }

      #endregion

      #region Public Methods

      /// <summary>
      /// Hosts a specific remote object by this server.
      /// </summary>
      /// <typeparam name="T">The remote object type to be hosted.</typeparam>
      /// <param name="instanceType">The remote object instance type.</param>
      public void Host<T>( InstanceType instanceType )
      {
         // If the server object is not already registered
         if( RemotingConfiguration.GetRegisteredWellKnownServiceTypes().FirstOrDefault( o => o.ObjectType == typeof( T ) ) == null && IsRunning )
         {
            // Host<T> does nothing unless the server is running and T is unregistered. A second
            // Host<T> with a different mode is ignored, and registration errors are dropped.
            try
            {
               if( RemotingConfiguration.GetRegisteredWellKnownServiceTypes().Count( o => o.ObjectType == typeof( T ) ) != 0 )
                  return;

               // Register the object for remote invocation
               RemotingConfiguration.RegisterWellKnownServiceType(
                  typeof( T ),
                  serviceAddress,
                  instanceType == InstanceType.Singleton ? WellKnownObjectMode.Singleton : WellKnownObjectMode.SingleCall );
            }
            catch
            {
            }
         }
      }

      /// <summary>
      /// This method starts the server to host remote objects.
      /// </summary>
      public void Start(string applicationName, string serviceName )
      {
         try
         {
            // Every type passed to Host is registered under this same object URI.
            serviceAddress = serviceName;

            var clientProvider = new BinaryClientFormatterSinkProvider();
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };

            var properties = new Hashtable();
            properties[ "name" ] = serviceName;
            properties[ "portName" ] = applicationName;
            properties[ "authorizedGroup" ] = "Users";
            properties[ "exclusiveAddressUse" ] = false;
            properties[ "tokenImpersonationLevel" ] = TokenImpersonationLevel.Delegation;
            properties[ "secure" ] = true;

            // Create and register the ipc server channel
            Channel = new IpcChannel( properties, clientProvider, serverProvider );

            // A second Start fails here because the channel name is taken. IsRunning then becomes
            // false even though the first channel stays registered.
            ChannelServices.RegisterChannel( Channel, true );

            // Configure .NET remoting
            RemotingConfiguration.ApplicationName = applicationName;

            IsRunning = true;
         }
         catch (Exception)
         {
            IsRunning = false;
         }
      }

      /// <summary>
      /// This method destroys all channel on the server.
      /// </summary>
      public void Stop()
      {
         // Removes all channels in the AppDomain, including client channels. Channel still refers
         // to the unregistered channel afterwards.
         var registeredChannels = ChannelServices.RegisteredChannels;

         foreach( var registeredChannel in registeredChannels )
            ChannelServices.UnregisterChannel( registeredChannel );

         IsRunning = false;
      }

      #endregion

      #region Data Members

      /// <summary>
      /// Server singleton instance.
      /// </summary>
      private static IpcServerConnection serverConnection;

      /// <summary>
      /// Service address.
      /// </summary>
      private string serviceAddress;

      #endregion
   }
   #endregion
}
