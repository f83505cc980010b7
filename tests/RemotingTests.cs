/*
 * Checks the remoting singletons. A TCP server hosts an object that a TCP client reaches through a
 * proxy. An IPC server and client are tried under mono, and the fully qualified host name is read.
 * The TCP test disconnects and stops in finally, so the shared instances are idle afterwards.
 */
namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using System.Net;
    using System.Runtime.Remoting;
    using ZALNERO.Atlas.Adapter.Remoting;
    using Xunit;

    [Collection("hub")]
    public class RemotingTests
    {
        [Fact]
        public void TcpServerHostsAnObjectThatTheTcpClientCalls()
        {
            var port = HubFixture.FreePort();
            // Hosting before Start registers nothing, as the assertion shows, so the call is
            // repeated once the server runs.
            TcpServerConnection.Instance.Host<Echo>(TcpServerConnection.InstanceType.Singleton);
            Assert.DoesNotContain(RemotingConfiguration.GetRegisteredWellKnownServiceTypes(), t => t.ObjectType == typeof(Echo));

            // Starts the server with the URI Echo and the free port that the client's tcp URL
            // uses.
            TcpServerConnection.Instance.Start("RemotingTests", "Echo", port);
            TcpServerConnection.Instance.Host<Echo>(TcpServerConnection.InstanceType.Singleton);
            Assert.True(TcpServerConnection.Instance.IsRunning);
            try
            {
                // The URL's last segment matches the Echo URI given to Start, and the last
                // argument is a fresh guid string.
                TcpClientConnection.Instance.Connect($"tcp://localhost:{port}/Echo", Guid.NewGuid().ToString());
                Assert.True(TcpClientConnection.Instance.IsConnected);
                var echo = TcpClientConnection.Instance.GetRemoteObject<Echo>();
                // The object is a transparent proxy, so Say runs on the server's side and its
                // result crosses the channel.
                Assert.True(RemotingServices.IsTransparentProxy(echo));
                Assert.Equal("hello", echo.Say("hello"));
            }
            finally
            {
                TcpClientConnection.Instance.Disconnect();
                TcpServerConnection.Instance.Stop();
            }

            Assert.False(TcpClientConnection.Instance.IsConnected);
            Assert.False(TcpServerConnection.Instance.IsRunning);
        }

        [Fact]
        public void IpcServerAndClientReportThatMonoRefusesASecureChannel()
        {
            IpcServerConnection.Instance.Start("RemotingTests", "Echo");
            // Under mono the secure IPC channel is refused. Start is expected to leave the server
            // not running rather than throw, and Connect likewise leaves the client unconnected.
            Assert.False(IpcServerConnection.Instance.IsRunning);
            IpcClientConnection.Instance.Connect("localhost", "Echo", Guid.NewGuid().ToString());
            Assert.False(IpcClientConnection.Instance.IsConnected);
        }

        [Fact]
        public void GetFQDNStartsWithTheHostName()
        {
            // The FQDN is expected to begin with the host name that Dns reports.
            Assert.StartsWith(Dns.GetHostName(), NetWorkTools.GetFQDN());
        }

        /// <summary>
        /// Derives from MarshalByRefObject so remoting hands the client a proxy rather than a copy.
        /// </summary>
        public class Echo : MarshalByRefObject
        {
            public string Say(string text) => text;
        }
    }
}
