namespace ZALNERO.Atlas.Interface
{
    /// <summary>
    /// What the hub asks a connected application to do.
    /// </summary>
    public enum ApplicationAction
    {
        Activate
    }
}
