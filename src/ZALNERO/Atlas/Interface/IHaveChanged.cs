namespace ZALNERO.Atlas.Interface
{
    /// <summary>
    /// A change in the database, as the hub announces it.
    /// </summary>
    public interface IHaveChanged
    {
        int PatientId { get; }

        int PermissionObjectId { get; }

        int Crud { get; }
    }
}
