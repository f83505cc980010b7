namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using System.Reflection;
    using Microsoft.Win32;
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
                Assert.Single(model.Adapter.CurrentUser.Groups);
                Assert.Contains(this.hub.Output, line => line.Contains("/Atlas.svc/PermissionGroup"));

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
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).CreateSubKey(@"Software\Evrovex\Atlas"))
            {
                this.hub.WithAdapter(HubFixture.Tested, adapter =>
                {
                    var url = (string)key.GetValue("DataServiceUrl");
                    key.SetValue("DataServiceUrl", $"http://localhost:{HubFixture.FreePort()}/Atlas.svc/");
                    adapter.ClearCache();
                    key.SetValue("DataServiceUrl", url);
                    var handler = typeof(AtlasAdapter).GetMethod("InvokeDataBaseConnectionChanged", BindingFlags.NonPublic | BindingFlags.Instance);
                    handler.Invoke(adapter, new object[] { null, new GenericEventArgs<bool>(true) });
                    try
                    {
                        Assert.Equal(Crud.None, new Permissions(adapter).GetPermission(PermissionObject.Dataset));
                    }
                    finally
                    {
                        handler.Invoke(adapter, new object[] { null, new GenericEventArgs<bool>(false) });
                    }
                });
            }
        }

        [Fact]
        public void GetFlagsListsTheSetBitsAndTheZeroMember()
        {
            Assert.Equal(new Enum[] { Crud.None, Crud.Read, Crud.Update }, Permissions.GetFlags(Crud.Read | Crud.Update));
            Assert.Equal(new Enum[] { PermissionObject.Calibration, PermissionObject.Workflow }, Permissions.GetFlags(PermissionObject.Workflow | PermissionObject.Calibration));
        }
    }
}
