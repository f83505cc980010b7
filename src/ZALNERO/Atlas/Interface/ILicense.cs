namespace ZALNERO.Atlas.Interface
{
    using System;

    /// <summary>
    /// The hub's licence check.
    /// </summary>
    public interface ILicense
    {
        LicenseResult ValidateLicense();
    }

    /// <summary>
    /// The answer of a licence check, passed by value.
    /// </summary>
    [Serializable]
    public class LicenseResult
    {
        public LicenseState State { get; set; }

        public bool IsBlocked { get; set; }
    }
}
