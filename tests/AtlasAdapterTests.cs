/*
 * Tests AtlasAdapter against the hub process that HubFixture runs for the whole "hub" collection.
 * Most tests go through hub.WithAdapter, which hands them an adapter connected for a given
 * application guid. The expected ids come from the hub's data: current clinic 1, user 2, examiner
 * 8, patient 3 and session 5. The hub keeps its state between tests. Any test that changes the
 * hub's current ids therefore puts them back in a finally block, so the next test still sees those
 * values.
 */
namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Threading;
    using System.Windows.Threading;
    using ZALNERO.Atlas.Adapter.DataService;
    using ZALNERO.Atlas.Interface;
    using Xunit;

    [Collection("hub")]
    public class AtlasAdapterTests
    {
        /// <summary>
        /// xUnit injects the collection's single fixture instance, so every test here talks to the
        /// same hub.
        /// </summary>
        private readonly HubFixture hub;

        public AtlasAdapterTests(HubFixture hub)
        {
            this.hub = hub;
        }

        [Fact]
        public void ConnectLoadsTheCurrentObjectsRegistersTheApplicationAndEndsAtTheRefusedLicence()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                // Connect loads the current objects before the licence check refuses the
                // application, so the objects are loaded while the adapter still reports a failed,
                // unconnected state.
                Assert.Equal(ConnectionError.LicenseTimeout, adapter.ConnectionError);
                Assert.False(adapter.ConnectedRemotely);
                Assert.False(adapter.Application.IsConnected);
                // The order is clinic, user, examiner, patient, session.
                Assert.Equal(new[] { 1, 2, 8, 3, 5 }, new[] { adapter.CurrentClinic.Id, adapter.CurrentUser.Id, adapter.CurrentExaminer.Id, adapter.CurrentPatient.Id, adapter.CurrentSession.Id });

                var application = adapter.Entities.Application.Where(a => a.Guid == Guid.Parse(HubFixture.Tested)).FirstOrDefault();
                // The Modules navigation property is not filled by the query and must be loaded
                // explicitly before it is read.
                adapter.Entities.LoadProperty(application, "Modules");
                Assert.Equal("App 5d0c", application.SoftwareName);
                // Sorted by text so the comparison does not depend on the order in which the hub
                // returns the modules; both the module the hub knew and the one the application
                // added must be registered.
                Assert.Equal(new[] { Guid.Parse(HubFixture.KnownModule), Guid.Parse(HubFixture.NewModule) }, application.Modules.Select(m => m.Guid).OrderBy(g => g.ToString()));
                // The hub logs each request; the registration is a POST carrying the current user
                // 2 and the tested application's guid.
                Assert.Contains(this.hub.Output, line => line.StartsWith("POST") && line.EndsWith("UserId=2 ApplicationId=" + HubFixture.Tested));
            });
        }

        [Theory]
        [InlineData("00000000-0000-4000-8000-000000000000", ConnectionError.NoMatchingApplicationFoundOnHub)]
        [InlineData(HubFixture.Disabled, ConnectionError.AppDisabled)]
        public void ConnectReportsAnUnknownOrDisabledApplication(string guid, ConnectionError error)
        {
            this.hub.WithAdapter(guid, adapter =>
            {
                Assert.Equal(error, adapter.ConnectionError);
                Assert.False(adapter.ConnectedRemotely);
                Assert.Null(adapter.CurrentPatient);
            });
        }

        [Fact]
        public void ConnectWithoutAHubReportsConnectionToHubFailed()
        {
            // Points the adapter at a port where nothing listens, only while this adapter is
            // created, so the remoting connect fails.
            HubFixture.WithRegistryValue(
                "ControlServiceUrl",
                $"tcp://localhost:{HubFixture.FreePort()}/ApplicationServer",
                () => this.hub.WithAdapter(HubFixture.Tested, adapter => Assert.Equal(ConnectionError.ConnectionToHubFailed, adapter.ConnectionError)));
        }

        [Fact]
        public void HubNotificationsNoLongerReachTheAdapterOnceTheLicenceIsRefused()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                var raised = 0;
                adapter.PatientChanged += (sender, old, value) => raised++;
                adapter.UserChanged += (sender, value) => raised++;
                adapter.ApplicationConnected += (sender, guid) => raised++;
                adapter.ActionInvoked += (sender, action, arguments) => raised++;
                try
                {
                    // These calls change the hub's state, which would normally raise the four
                    // handlers above.
                    adapter.Service.CurrentPatientId = 1;
                    adapter.Service.CurrentUserId = 1;
                    adapter.Service.ConnectApplication(adapter.Application);
                    adapter.Application.Action();
                    // Gives remoting callbacks time to arrive before checking that none did; the
                    // adapter's patient stays at 3 despite the hub now holding 1.
                    Thread.Sleep(500);
                    Assert.Equal(0, raised);
                    Assert.Equal(3, adapter.CurrentPatient.Id);
                }
                finally
                {
                    // Puts the hub back to patient 3 and user 2 and disconnects the application
                    // for the tests that follow.
                    adapter.Service.DisconnectApplication(HubFixture.Tested);
                    adapter.Service.CurrentPatientId = 3;
                    adapter.Service.CurrentUserId = 2;
                }
            });
        }

        [Fact]
        public void SessionsOfANewPatientReloadOnTheAdaptersThreadNotOnTheHubs()
        {
            // Captures everything the adapter posts to its creating thread, which becomes the
            // adapter's thread.
            var adapterThread = new HeldWork();
            SynchronizationContext.SetSynchronizationContext(adapterThread);
            // A static setting, so it is reset in finally to keep it from leaking into other
            // tests.
            AtlasAdapterSettings.AutoReloadSessions = true;
            var adapter = new AdapterModel(HubFixture.Tested).Adapter;
            try
            {
                // Drops work posted while the adapter was being built, so RunAll later runs only
                // what the patient changes post.
                adapterThread.Clear();
                // The private handler is called by reflection from a separate thread, standing in
                // for a hub notification arriving on a remoting thread; it switches between
                // patients 3 and 1 and back.
                var handler = typeof(AtlasAdapter).GetMethod("InvokePatientChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                var hubThread = new Thread(() =>
                {
                    handler.Invoke(adapter, new object[] { null, new GenericEventArgs<int, int>(3, 1) });
                    handler.Invoke(adapter, new object[] { null, new GenericEventArgs<int, int>(1, 3) });
                });
                hubThread.Start();
                hubThread.Join();
                // Nothing has reloaded yet, which shows the reload did not run on the calling
                // thread but was posted.
                Assert.Empty(adapter.CurrentPatient.Sessions);

                adapterThread.RunAll();
                // Running the held work on this thread reloads patient 3's sessions, 5 and 6.
                Assert.Equal(new[] { 5, 6 }, adapter.CurrentPatient.Sessions.Select(s => s.Id));
            }
            finally
            {
                AtlasAdapterSettings.AutoReloadSessions = false;
                ((IDisposable)adapter).Dispose();
            }
        }

        [Fact]
        public void ConnectedRemotelyFollowsTheDatabaseNotificationWithoutSubscribers()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                // No handler is subscribed, yet ConnectedRemotely must still follow each
                // notification.
                HubFixture.NotifyDatabaseConnected(adapter, true);
                Assert.True(adapter.ConnectedRemotely);
                HubFixture.NotifyDatabaseConnected(adapter, false);
                Assert.False(adapter.ConnectedRemotely);
            });
        }

        [Fact]
        public void SetCurrentUserAndLogOutChangeTheHubIds()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                try
                {
                    // Changing the user also moves the hub's examiner, from 8 to 7 for user 1.
                    adapter.SetCurrentUserId(1);
                    Assert.Equal(1, adapter.Service.CurrentUserId);
                    Assert.Equal(7, adapter.Service.CurrentExaminerId);

                    // An unknown id and a null user both leave the hub's user at 1.
                    adapter.SetCurrentUserId(99);
                    adapter.SetCurrentUser(null);
                    Assert.Equal(1, adapter.Service.CurrentUserId);

                    Assert.True(adapter.LogOut());
                    // LogOut clears user, patient and examiner to 0 and keeps clinic 1 and session
                    // 5.
                    Assert.Equal(new[] { 0, 0, 0, 1, 5 }, new[] { adapter.Service.CurrentUserId, adapter.Service.CurrentPatientId, adapter.Service.CurrentExaminerId, adapter.Service.CurrentClinicId, adapter.Service.CurrentSessionId });
                }
                finally
                {
                    // Restores the ids the other tests expect.
                    adapter.Service.CurrentUserId = 2;
                    adapter.Service.CurrentExaminerId = 8;
                    adapter.Service.CurrentPatientId = 3;
                }
            });
        }

        [Fact]
        public void StartJobsRunTheRegisteredProgramsWithTheirArguments()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                // Each started script writes its arguments to a file; the registered default
                // "-default" comes first, followed by the arguments given to the call.
                adapter.StartApplicationAsync(HubFixture.Started, "-async").Wait();
                Assert.Equal("-default -async", this.Arguments("started.sh"));

                Assert.True(adapter.StartApplication(HubFixture.Started, "-now"));
                Assert.Equal("-default -now", this.Arguments("started.sh"));

                Assert.True(adapter.StartPatientSelector(false));
                Assert.Equal("-default", this.Arguments("selector.sh"));

                // Static and independent of the adapter; the login program receives the LoginState
                // name with a leading dash.
                AtlasAdapter.ShowLoginAsync(LoginState.Logon).Wait();
                Assert.Equal("-Logon", this.Arguments("Login.exe"));

                // A disabled application and an unknown guid both make StartApplication return
                // false.
                Assert.False(adapter.StartApplication(HubFixture.Disabled));
                Assert.False(adapter.StartApplication("00000000-0000-4000-8000-000000000000"));
            });
        }

        [Fact]
        public void DoEventsRunsTheWorkQueuedOnTheDispatcher()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                var ran = false;
                // Queued on this thread's dispatcher, so it runs only if DoEvents pumps that
                // queue.
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() => ran = true));
                adapter.DoEvents();
                Assert.True(ran);
            });
        }

        [Fact]
        public void GetDateTimeFallsBackToLocalTimeWhenTheDatabaseCannotBeReached()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                var before = DateTime.Now;
                // No database is reachable here, so the time must be the local clock between the
                // two readings.
                var time = adapter.GetDateTime();
                Assert.InRange(time, before, DateTime.Now);
            });
        }

        [Fact]
        public void ClearCacheDisconnectAndDisposeDropTheirState()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                var entities = adapter.Entities;
                adapter.ClearCache();
                // ClearCache replaces the entity context, and the new one still answers queries,
                // here for patient 3.
                Assert.NotSame(entities, adapter.Entities);
                Assert.Equal(3, adapter.Entities.Patient.Where(p => p.Id == 3).Single().Id);

                adapter.Disconnect();
                // After Disconnect the hub itself reports the application as not connected.
                Assert.False(adapter.Service.GetApplication(HubFixture.Tested).IsConnected);

                ((IDisposable)adapter).Dispose();
                // Dispose drops the entity context and closes the shared TCP client connection.
                Assert.Null(adapter.Entities);
                Assert.False(Remoting.TcpClientConnection.Instance.IsConnected);
            });
        }

        /// <summary>
        /// Holds the work posted to the adapter's thread until the test runs it, as a busy UI thread
        /// would.
        /// </summary>
        private class HeldWork : SynchronizationContext
        {
            /// <summary>
            /// Concurrent because Post is called from other threads, such as the test's hub thread.
            /// </summary>
            private readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();

            /// <summary>
            /// Post only queues the work; nothing runs until RunAll is called.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => this.posted.Enqueue(() => callback(state));

            public void Clear()
            {
                while (this.posted.TryDequeue(out _))
                {
                }
            }

            /// <summary>
            /// Runs on the caller's thread, including any work posted while it runs.
            /// </summary>
            public void RunAll()
            {
                while (this.posted.TryDequeue(out var work))
                    work();
            }
        }

        /// <summary>
        /// Waits for the arguments that the started script wrote, and removes them.
        /// </summary>
        private string Arguments(string script)
        {
            var file = Path.Combine(this.hub.Folder, script + ".args");
            // Polls up to 100 times at 100 ms, about 10 seconds; if the file never appears, the
            // read below throws.
            for (var i = 0; i < 100 && !File.Exists(file); i++)
                Thread.Sleep(100);
            // Gives the script time to finish writing once the file exists.
            Thread.Sleep(100);
            var text = File.ReadAllText(file).Trim();
            // Deleted so the next call waits for a fresh file instead of reading this one again.
            File.Delete(file);
            return text;
        }
    }
}
