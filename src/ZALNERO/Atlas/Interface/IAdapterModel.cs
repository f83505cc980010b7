namespace ZALNERO.Atlas.Interface
{
    /// <summary>
    /// Hands out the adapter of one application.
    /// </summary>
    public interface IAdapterModel
    {
        /// <summary>
        /// Gets the adapter object.
        /// </summary>
        IAtlasAdapter Adapter { get; }
    }
}
