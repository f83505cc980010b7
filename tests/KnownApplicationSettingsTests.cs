/*
 * Checks IsClientSupportedApplication: the two listed ids are unsupported, while the lowercase
 * copy of the second is supported, so matching is case-sensitive. An empty or null id counts as
 * supported.
 */
namespace ZALNERO.Atlas.Adapter.Tests
{
    using Xunit;

    public class KnownApplicationSettingsTests
    {
        [Theory]
        [InlineData("521fd3b7-cdbb-45bc-a1b4-e05d2edd3a19", false)]
        [InlineData("C9D33F97-4005-467E-BADB-74C59A761BA7", false)]
        [InlineData("c9d33f97-4005-467e-badb-74c59a761ba7", true)]
        [InlineData("", true)]
        [InlineData(null, true)]
        public void OnlyTheListedIdsAreNotClientSupported(string guid, bool supported)
        {
            Assert.Equal(supported, KnownApplicationSettings.IsClientSupportedApplication(guid));
        }
    }
}
