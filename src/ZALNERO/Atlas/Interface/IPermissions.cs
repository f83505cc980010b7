namespace ZALNERO.Atlas.Interface
{
    /// <summary>
    /// The current user's rights on the permission objects.
    /// </summary>
    public interface IPermissions
    {
        Crud GetPermission(PermissionObject obj);

        bool HasCreate(PermissionObject obj);

        bool HasRead(PermissionObject obj);

        bool HasUpdate(PermissionObject obj);

        bool HasDelete(PermissionObject obj);

        bool HasCurrentUserPermissionGroup();
    }
}
