/*
 * Checks which DbLog.Info calls go on to use the adapter, and that none of them posts a log record
 * to the hub. A counting IAdapterModel wraps the fixture's model, so each read of Adapter shows
 * that Info went past its early checks. AutomaticLogging is a static setting, so it is put back to
 * true in a finally block for the tests that follow.
 */
namespace ZALNERO.Atlas.Adapter.Tests
{
    using ZALNERO.Atlas.Interface;
    using Xunit;

    [Collection("hub")]
    public class DbLogTests
    {
        private readonly HubFixture hub;

        public DbLogTests(HubFixture hub)
        {
            this.hub = hub;
        }

        [Fact]
        public void InfoSkipsAutomaticallyLoggedRecordsAndWritesNothingOnceTheLicenceIsRefused()
        {
            this.hub.WithModel(HubFixture.Tested, adapterModel =>
            {
                var model = new CountingModel(adapterModel);
                var log = new DbLog(model);

                log.Info(Crud.Update, PermissionObject.Calibration, "Changed {0}", 5);
                log.Info(Crud.Read, PermissionObject.LandPatternConfiguration, 4, "Read {0}", 4);
                // Neither call is expected to touch the adapter: an Update on Calibration and a
                // Read on LandPatternConfiguration are skipped while AutomaticLogging is true.
                Assert.Equal(0, model.Reads);

                log.Info(Crud.Create, PermissionObject.Calibration, "Saved {0}", 5);
                log.Info(Crud.Update, PermissionObject.Dataset, 9, "Changed {0} {1}", 9);
                // A Create on Calibration and an Update on Dataset are not skipped, and each reads
                // Adapter once: 0 + 2 = 2.
                Assert.Equal(2, model.Reads);

                AtlasAdapterSettings.AutomaticLogging = false;
                try
                {
                    log.Info(Crud.Update, PermissionObject.Calibration, "Changed {0}", 5);
                    // With the setting off, the same Update on Calibration that was skipped before
                    // now reads the adapter, bringing the count to 3.
                    Assert.Equal(3, model.Reads);
                }
                finally
                {
                    AtlasAdapterSettings.AutomaticLogging = true;
                }

                // The hub prints a line per request, so the absence of any POST line for the Log
                // set means no record was saved.
                Assert.DoesNotContain(this.hub.Output, line => line.StartsWith("POST") && line.Contains("/Log "));
            });
        }

        /// <summary>
        /// Hands out the application's adapter and counts how often DbLog asks for it.
        /// </summary>
        private class CountingModel : IAdapterModel
        {
            private readonly IAdapterModel model;

            public CountingModel(IAdapterModel model)
            {
                this.model = model;
            }

            /// <summary>
            /// Counts reads of Adapter only; the wrapped model's own reads are not seen here.
            /// </summary>
            public int Reads { get; private set; }

            public IAtlasAdapter Adapter
            {
                get
                {
                    this.Reads++;
                    return this.model.Adapter;
                }
            }
        }
    }
}
