/*
 * Checks Permissions against the hub fixture. It covers loading the current user's groups,
 * granting nothing under the refused licence, granting nothing when no load has succeeded, and how
 * GetFlags splits a flags value.
 */
namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using ZALNERO.Atlas.Interface;
    using Xunit;

    [Collection("hub")]
    public class PermissionsTests
    {
        private readonly HubFixture hub;

        public PermissionsTests(HubFixture hub)
        {
            this.hub = hub;
        }

        [Fact]
        public void PermissionsLoadTheUsersGroupsAndGrantNothingOnceTheLicenceIsRefused()
        {
            this.hub.WithModel(HubFixture.Tested, model =>
            {
                var permissions = new Permissions(model);
                // Building Permissions is expected to load the groups of user 2, whom the
                // fixture's data puts in group 1 only, and to request the PermissionGroup set from
                // the hub.
                Assert.Single(model.Adapter.CurrentUser.Groups);
                Assert.Contains(this.hub.Output, line => line.Contains("/Atlas.svc/PermissionGroup"));

                // Even with the seeded read grant, every check on Dataset is expected to be false,
                // with Crud.None as the combined result.
                Assert.Equal(Crud.None, permissions.GetPermission(PermissionObject.Dataset));
                Assert.False(permissions.HasRead(PermissionObject.Dataset));
                Assert.False(permissions.HasCreate(PermissionObject.Dataset));
                Assert.False(permissions.HasUpdate(PermissionObject.Dataset));
                Assert.False(permissions.HasDelete(PermissionObject.Dataset));
                Assert.False(permissions.HasCurrentUserPermissionGroup());
            });
        }

        [Fact]
        public void PermissionsGrantNothingWhenNoLoadHasSucceeded()
        {
            this.hub.WithAdapter(HubFixture.Tested, adapter =>
            {
                // ClearCache runs while DataServiceUrl points at a port with no listener, so no
                // load can succeed. The registry value is put back right after.
                HubFixture.WithRegistryValue("DataServiceUrl", $"http://localhost:{HubFixture.FreePort()}/Atlas.svc/", adapter.ClearCache);
                // Raises the database-connected notification that the adapter would not otherwise
                // get, and resets it to false in finally so later tests see the adapter
                // disconnected.
                HubFixture.NotifyDatabaseConnected(adapter, true);
                try
                {
                    Assert.Equal(Crud.None, new Permissions(adapter).GetPermission(PermissionObject.Dataset));
                }
                finally
                {
                    HubFixture.NotifyDatabaseConnected(adapter, false);
                }
            });
        }

        [Fact]
        public void GetFlagsListsTheSetBitsAndTheZeroMember()
        {
            // The zero member None is listed along with the set bits. The members come in the
            // enum's own order, as the second case shows, because Workflow | Calibration is a
            // single combined value.
            Assert.Equal(new Enum[] { Crud.None, Crud.Read, Crud.Update }, Permissions.GetFlags(Crud.Read | Crud.Update));
            Assert.Equal(new Enum[] { PermissionObject.Calibration, PermissionObject.Workflow }, Permissions.GetFlags(PermissionObject.Workflow | PermissionObject.Calibration));
        }
    }
}
