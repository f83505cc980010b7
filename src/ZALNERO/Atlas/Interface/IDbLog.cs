namespace ZALNERO.Atlas.Interface
{
    /// <summary>
    /// Adds entries to the log table of the database.
    /// </summary>
    public interface IDbLog
    {
        void Info(Crud operation, PermissionObject referenceObject, string message, params object[] args);

        void Info(Crud operation, PermissionObject referenceObject, int objectId, string message, params object[] args);
    }
}
