using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Windows;
using System.Windows.Threading;

namespace ZALNERO.Atlas.Adapter.Remoting
{
   #region IpcClientConnection class

   /// <summary>
   /// Process-wide IPC client for .NET Remoting, reached through Instance. The protected
   /// constructor means only subclasses can create more instances.
   /// </summary>
   public class IpcClientConnection
   {
      #region Constructors & Destructors

      protected IpcClientConnection() => IsConnected = false;

      #endregion

      #region Public Properties

      /// <summary>
      /// Accessor for the class singleton.
      /// </summary>
      public static IpcClientConnection Instance => clientConnection ?? (clientConnection = new IpcClientConnection());

      /// <summary>
      /// Gets if the current client is connected to a remote server.
      /// </summary>
      public bool IsConnected { get; private set; }

      #endregion

      #region Public Methods

      /// <summary>
      /// Gets a remote singleton object from the server.
      /// </summary>
      public T GetRemoteObject<T>()
      {
         try
         {
            // GetObject only builds a proxy. A wrong address or a stopped server usually shows up
            // on the first call through the proxy, not here.
            return (T)Activator.GetObject(typeof(T), serverAddress);
         }
         catch
         {
         }
         // Reached only when GetObject throws. For reference types this is null, so callers must
         // check the result.
         return default(T);
      }

      /// <summary>
      /// Connects to a remote IPC server.
      /// Registers a client channel named after the local process, using the specified client guid as port name.
      /// </summary>
      public void Connect( string serverUrl, string clientGuid )
      {
         try
         {
            // create client channel to api server
            var clientProvider = new BinaryClientFormatterSinkProvider();
            // Full lets this channel deserialize object references and delegates sent back by the
            // server, which callbacks into the client rely on.
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };

            var properties = new Hashtable();
            // The channel name is the executable name without extension. RegisterChannel rejects a
            // duplicate name, so a second Connect in the same process fails and sets IsConnected
            // to false.
            properties[ "name" ] = System.IO.Path.GetFileNameWithoutExtension(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
            // The client guid becomes the local pipe name for callbacks, so it must differ for
            // each running client.
            properties[ "portName" ] = clientGuid;
            properties[ "authorizedGroup" ] = "Users";
            properties[ "exclusiveAddressUse" ] = false;
            properties[ "tokenImpersonationLevel" ] = TokenImpersonationLevel.Delegation;
            properties[ "secure" ] = true;

            var clientChannel = new IpcChannel( properties, clientProvider, serverProvider );

            // Stored before registration, so GetRemoteObject uses this URL even if the steps below
            // throw.
            serverAddress = serverUrl;

            // Passing true requires a secure channel and must agree with the "secure" property
            // above.
            ChannelServices.RegisterChannel( clientChannel, true );

            // The handler is only added after registration succeeds, so a failed Connect leaves no
            // subscription behind.
            AssignConnectionLostEventHandler();

            // This means the channel is registered, not that the server was reached.
            IsConnected = true;
         }
         catch
         {
            // Every failure is reported only through this flag; the exception itself is dropped.
            IsConnected = false;
         }
      }

      /// <summary>
      /// Connects to a remote server.
      /// The server URI is built from the specified server and service names.
      /// </summary>
      public void Connect( string server, string serviceName, string clientGuid )
      {
         // Create full server URI
         var serverUrl = $"ipc://{server}/{serviceName}";

         // Connect to the server
         Connect( serverUrl, clientGuid );
      }

      /// <summary>
      /// Disconnects from all connected server.
      /// </summary>
      public void Disconnect()
      {
         // Removes every channel in the AppDomain, including ones this class did not create, such
         // as a server channel hosted in the same process.
         var registeredChannels = ChannelServices.RegisteredChannels;

         foreach( var registeredChannel in registeredChannels )
            ChannelServices.UnregisterChannel( registeredChannel );

         IsConnected = false;

         RemoveConnectionLostEventHandler();
      }

      #endregion

      #region Protected Methods

      protected void AssignConnectionLostEventHandler()
      {
         // Without a WPF Application (service, test host), nothing is hooked and ConnectionLost
         // never fires.
         if (Application.Current != null)
         {
            // Loss is detected only from exceptions that reach the UI dispatcher unhandled.
            // Failures on other threads, or ones caught by callers, raise nothing.
            Application.Current.DispatcherUnhandledException += CurrentDispatcherUnhandledException;
         }
      }

      protected void RemoveConnectionLostEventHandler()
      {
         if (Application.Current != null)
         {
            Application.Current.DispatcherUnhandledException -= CurrentDispatcherUnhandledException;
         }
      }

      /// <summary>
      /// Watch unhandled exceptions. If comm. error type, fire ConnectionLost event.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      protected void CurrentDispatcherUnhandledException( object sender, DispatcherUnhandledExceptionEventArgs e )
      {
         if (e.Exception is System.Net.WebException)
         {
            InvokeConnectionLost();
            e.Handled = true;
         }
         // The two types are unrelated, so one exception triggers at most one notification. Any
         // other exception is left unhandled.
         if (e.Exception is System.Net.Sockets.SocketException)
         {
            InvokeConnectionLost();
            e.Handled = true;
         }
      }

      /// <summary>
      /// Invokes the ConnectionLost event.
      /// </summary>
      protected virtual void InvokeConnectionLost()
      {
         if (ConnectionLost != null)
         {
            ConnectionLost( this, new EventArgs() );
         }
      }

      #endregion

      #region Data Members

      /// <summary>
      /// Class singleton instance.
      /// </summary>
      private static IpcClientConnection clientConnection;

      /// <summary>
      /// The address of the remote server.
      /// </summary>
      private string serverAddress;

      /// <summary>
      /// This is a public field, not an event, so outside code can also replace or invoke it.
      /// </summary>
      public System.EventHandler ConnectionLost;

      #endregion
   }
   #endregion
}
