/*
 * Holds two constant broadcast name strings for use across the adapter.
 */
namespace ZALNERO.Atlas.Adapter
{
    public class KnownBroadcasts
    {
        public const string PendingPatientChange = "PENDINGPATIENTCHANGE";
        public const string ApplicationSettingsChanged = "ApplicationSettingsChanged";
    }
}
