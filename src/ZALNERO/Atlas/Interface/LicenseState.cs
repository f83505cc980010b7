/*
 * The State a LicenseResult reports from the hub's licence check.
 */
namespace ZALNERO.Atlas.Interface
{
    public enum LicenseState
    {
        Valid,
        Invalid
    }
}
