using System;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using System.Windows;
using System.Windows.Threading;

namespace ZALNERO.Atlas.Adapter.Remoting
{
   #region TcpClientConnection class

   /// <summary>
   /// Process-wide TCP client for .NET Remoting, reached through Instance. Connect registers a
   /// local listener so the server can call back.
   /// </summary>
   public class TcpClientConnection
   {
      #region Constructors & Destructors

      protected TcpClientConnection() => IsConnected = false;

      #endregion

      #region Public Properties

      /// <summary>
      /// Accessor for the class singleton.
      /// </summary>
      public static TcpClientConnection Instance => clientConnection ?? ( clientConnection = new TcpClientConnection() );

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
            // GetObject only builds a proxy, so connection errors usually appear on the first
            // call, not here. On failure the result is default(T).
            return (T)Activator.GetObject( typeof( T ), serverAddress );
         }
         catch
         {
         }
         return default(T);
      }

      /// <summary>
      /// Connects to a remote server.
      /// Registers a client channel named with the specified client guid and bound to the local loopback address.
      /// </summary>
      public void Connect( string serverUrl, string clientGuid )
      {
         try
         {
            // Stored before the channel is created, so it is kept even if registration below
            // throws.
            serverAddress = serverUrl;

            // With a null client provider, TcpChannel uses its default binary formatter for
            // outgoing calls.
            BinaryClientFormatterSinkProvider clientProvider = null;
            var serverProvider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };

            IDictionary properties = new Hashtable();
            // Port 0 lets the OS pick a free port, so several clients can listen side by side.
            properties[ "port" ] = 0;
            // The client guid is the channel name; registering the same guid twice in one process
            // throws.
            properties[ "name" ] = clientGuid;
            properties[ "typeFilterLevel" ] = TypeFilterLevel.Full;
            // The callback listener accepts connections only on loopback, so only a server on the
            // same machine can call back.
            properties[ "bindTo" ] = "127.0.0.1";

            var clientChannel = new TcpChannel( properties, clientProvider, serverProvider );

            // false: no authentication or encryption on this channel.
            ChannelServices.RegisterChannel( clientChannel, false );

            // Added only after registration succeeds, so a failed Connect leaves no handler.
            AssignConnectionLostEventHandler();

            IsConnected = true;
         }
         catch
         {
            // All failures are reported only through this flag.
            IsConnected = false;
         }
      }

      /// <summary>
      /// Disconnects from all connected server.
      /// </summary>
      public void Disconnect()
      {
         // Removes every channel in the AppDomain, not just the one Connect registered.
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
         if( Application.Current != null )
         {
            // Only exceptions reaching the WPF dispatcher unhandled can raise ConnectionLost;
            // without an Application nothing is hooked.
            Application.Current.DispatcherUnhandledException += CurrentDispatcherUnhandledException;  
         }
      }

      protected void RemoveConnectionLostEventHandler()
      {
         if( Application.Current != null )
         {
            Application.Current.DispatcherUnhandledException -= CurrentDispatcherUnhandledException;  
         }
      }

      /// <summary>
      /// Watch unhandled exceptions. If comm. error type, fire ConnectionLost event.
      /// </summary>
      /// <param name="sender"></param>
      /// <param name="e"></param>
      protected void CurrentDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
      {
         if (e.Exception is System.Net.WebException)
         {
            InvokeConnectionLost();
            e.Handled = true;
         }
         // The two types are unrelated, so at most one notification is raised per exception.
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
         if( ConnectionLost != null )
         {
            ConnectionLost( this, new EventArgs() );
         }
      }

      #endregion

      #region Data Members

      /// <summary>
      /// Class singleton instance.
      /// </summary>
      private static TcpClientConnection clientConnection;

      /// <summary>
      /// The address of the remote server.
      /// </summary>
      private string serverAddress;

      /// <summary>
      /// This is a public field, not an event, so outside code can also assign or invoke it.
      /// </summary>
      public System.EventHandler ConnectionLost;

      #endregion
   }
   #endregion
}
