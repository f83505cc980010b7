namespace ZALNERO.Atlas.Interface
{
    /// <summary>
    /// The hub's settings.
    /// </summary>
    public interface IAtlasServiceSettings
    {
        /// <summary>
        /// The folder that holds Settings.xml.
        /// </summary>
        string SettingsPath { get; }

        /// <summary>
        /// The connection string of the database.
        /// </summary>
        string DsnString { get; }
    }
}
