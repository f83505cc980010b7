/*
 * The values of the adapter's ConnectionError; None is value 0, an unset field's default.
 */
namespace ZALNERO.Atlas.Interface
{
    public enum ConnectionError
    {
        None,
        ConnectionToDatabaseFailed,
        NoMatchingApplicationFoundOnHub,
        ApplicationAlreadyRegistered,
        AppDisabled,
        ConnectionToHubFailed,
        LicenseTimeout
    }
}
