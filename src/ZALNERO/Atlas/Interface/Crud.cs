namespace ZALNERO.Atlas.Interface
{
    using System;

    /// <summary>
    /// Rights as a mask: create=1, read=2, update=4, delete=8.
    /// </summary>
    [Flags]
    public enum Crud
    {
        None = 0,
        Create = 1,
        Read = 2,
        Update = 4,
        Delete = 8
    }
}
