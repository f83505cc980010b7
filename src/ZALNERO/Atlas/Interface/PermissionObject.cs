namespace ZALNERO.Atlas.Interface
{
    using System;

    /// <summary>
    /// The objects that rights are given on, one bit each.
    /// </summary>
    [Flags]
    public enum PermissionObject
    {
        LandPatternConfiguration = 1,
        Calibration = 2,
        Dataset = 4,
        PermissionGroup = 8,
        Workflow = 16
    }
}
