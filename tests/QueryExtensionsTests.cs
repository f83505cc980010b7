/*
 * Exercises the query helpers against the hub: paging with AllItems and TakeAll, OrderBy by a
 * property's navigation path, and the Try helpers. Each Try helper passes a failure to a fail
 * action, and that action's bool decides whether to try again. The first four tests use the
 * fixture's adapter. The last uses an AtlasEntities on a port with no listener, so every request
 * fails.
 */
namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using System.Data.Services.Client;
    using System.Linq;
    using System.Threading;
    using ZALNERO.Atlas.Adapter.DataService;
    using Xunit;

    [Collection("hub")]
    public class QueryExtensionsTests
    {
        private readonly HubFixture hub;

        public QueryExtensionsTests(HubFixture hub)
        {
            this.hub = hub;
        }

        [Fact]
        public void AllItemsReadsPagesOf100AndTakeAllFollowsTheServersNextLinks()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                // 150 patients at a page size of 100 take two requests, the second with
                // $skip=100&$top=100, and the ids come back 1 to 150 in order.
                Assert.Equal(Enumerable.Range(1, 150), adapter.Entities.Patient.AllItems().Select(p => p.Id));
                Assert.Contains(this.hub.Output, line => line.Contains("$skip=100&$top=100"));

                // TakeAll follows the next links the server returns, and the hub's link for the
                // second page carries $skiptoken=100.
                Assert.Equal(Enumerable.Range(1, 150), adapter.Entities.TakeAll(adapter.Entities.Patient).Select(p => p.Id));
                Assert.Contains(this.hub.Output, line => line.Contains("$skiptoken=100"));
            });
        }

        [Fact]
        public void OrderBySortsByTheNavigationPathOfTheProperty()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                // The bool means ascending: false puts id 150 first and true puts id 1 first.
                Assert.Equal(150, adapter.Entities.Patient.OrderBy(p => p.Id, false).First().Id);
                Assert.Equal(1, adapter.Entities.Patient.OrderBy(p => p.Id, true).First().Id);

                // The query's URI is only checked as text, so no request is sent. Patient/Id shows
                // the member chain turned into a navigation path.
                var visits = new DataServiceContext(adapter.Entities.BaseUri).CreateQuery<Visit>("Visit");
                Assert.EndsWith("$orderby=Patient/Id desc", Uri.UnescapeDataString(visits.OrderBy(v => v.Patient.Id, false).ToString()));
            });
        }

        [Fact]
        public void TryHelpersReturnTheResultWithoutCallingTheFailAction()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                // Throws if any helper calls it, so a passing run shows that no request failed.
                Func<Exception, bool> fail = e => throw new Xunit.Sdk.XunitException("failAction called: " + e.Message);
                Assert.Equal(3, adapter.Entities.Patient.Where(p => p.Id == 3).TryToList(fail).Single().Id);
                var patient = adapter.Entities.Patient.Where(p => p.Id == 3).TryFirstOrDefault(fail);
                // Patient 3 has sessions 5 and 6 in the fixture's data.
                adapter.Entities.TryLoadProperty(patient, "Sessions", fail);
                Assert.Equal(new[] { 5, 6 }, patient.Sessions.Select(s => s.Id));
                Assert.NotNull(adapter.Entities.TrySaveChanges(fail));

                var calls = 0;
                // Each action runs once when it does not throw, so 1 + 1 = 2 calls.
                new Action(() => calls++).TryRepeat(fail);
                new Action(() => calls++).TryWait(fail, TimeSpan.FromSeconds(5));
                Assert.Equal(2, calls);
            });
        }

        [Fact]
        public void TryHelpersRetryWhileTheFailActionSaysSoAndThenGiveUp()
        {
            var unreachable = new AtlasEntities(new Uri($"http://localhost:{HubFixture.FreePort()}/Atlas.svc/"));
            var failures = 0;
            // Returns true on odd failures and false on even ones, so each helper fails, is told
            // to try again, fails once more and gives up: two failures per helper.
            Func<Exception, bool> retryOnce = e => ++failures % 2 == 1;

            Assert.Empty(unreachable.Patient.TryToList(retryOnce));
            Assert.Null(unreachable.Patient.TryFirstOrDefault(retryOnce));
            var patient = new Patient { Id = 3 };
            unreachable.AttachTo("Patient", patient);
            unreachable.TryLoadProperty(patient, "Sessions", retryOnce);
            // No fail action is given here, so this failure adds nothing to the count and must
            // still end the call without throwing.
            unreachable.TryLoadProperty(patient, "Sessions");
            // Queues a change so the save has something to send to the unreachable service.
            unreachable.AddToLog(new Log());
            Assert.Null(unreachable.TrySaveChanges(retryOnce));
            new Action(() => throw new InvalidOperationException()).TryRepeat(retryOnce);
            // The action sleeps 1000 ms against a 50 ms limit, so every attempt times out, and
            // only a TimeoutException reaches the counter.
            new Action(() => Thread.Sleep(1000)).TryWait(e => e is TimeoutException && retryOnce(e), TimeSpan.FromMilliseconds(50));
            // Six helpers called with retryOnce, at two failures each: 6 × 2 = 12.
            Assert.Equal(12, failures);
        }

        /// <summary>
        /// Has only a Patient property, so that OrderBy has a navigation path to render.
        /// </summary>
        public class Visit
        {
            public Patient Patient { get; set; }
        }
    }
}
