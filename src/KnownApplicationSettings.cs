/*
 * Decides which application identifiers a remote client may start, and names one culture setting
 * key; every member is static or constant, so no instance is needed.
 */
namespace ZALNERO.Atlas.Adapter
{
    public class KnownApplicationSettings
    {
        public const string SelectedCulture = "SelectedCulture";


        #region Client Service 

        /// <summary>
        /// Matching is exact and case-sensitive, so a listed GUID written in other letter case, or
        /// a null guid, falls to default and returns true.
        /// </summary>
        public static bool IsClientSupportedApplication(string guid)
        {
            //Exclude applications cannot be initialized by remote computer here.
            switch (guid)
            {
                case "521fd3b7-cdbb-45bc-a1b4-e05d2edd3a19":
                case "931eb813-7e66-4c2e-8941-5f6d879af4a5":
                case "D8FDFBE6-EE3E-4106-B9EF-FB44F0FFF8C7":
                case "F2F1DB9C-0B92-413B-A158-8ACC17CAE32B":
                case "C9D33F97-4005-467E-BADB-74C59A761BA7":
                case "08dd63c3-8d63-4a1e-9201-52bcda0b4884":
                case "F0B42513-52A2-4B03-B3E5-5BC2050A3A23":
                    return false;
                default:
                    return true;
            }
        }

        #endregion
    }
}
