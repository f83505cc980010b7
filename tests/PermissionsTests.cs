namespace ZALNERO.Atlas.Adapter.Tests
{
    using System;
    using ZALNERO.Atlas.Interface;
    using Xunit;

    public class PermissionsTests
    {
        [Fact]
        public void GetFlagsListsTheSetBitsAndTheZeroMember()
        {
            Assert.Equal(new Enum[] { Crud.None, Crud.Read, Crud.Update }, Permissions.GetFlags(Crud.Read | Crud.Update));
            Assert.Equal(new Enum[] { PermissionObject.Calibration, PermissionObject.Workflow }, Permissions.GetFlags(PermissionObject.Workflow | PermissionObject.Calibration));
        }
    }
}
