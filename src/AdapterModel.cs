namespace ZALNERO.Atlas.Adapter
{
    using ZALNERO.Atlas.Interface;

    /// <summary>
    /// Application Model summary
    /// </summary>
    /// <seealso cref="ZALNERO.Atlas.Interface.IAdapterModel" />
    public class AdapterModel : IAdapterModel
    {
        /// <summary>
        /// Variable to uniquely ID a person application.
        /// </summary>
        private readonly string uniqueApplicationId;

        /// <summary>
        /// Single instance of an ZALNERO Atlas Adapter object
        /// </summary>
        private IAtlasAdapter adapter;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdapterModel"/> class.
        /// </summary>
        /// <param name="uniqueApplicationId">ID used in the application's App.config i.e "TympanometryCapacitance".</param>
        public AdapterModel(string uniqueApplicationId)
        {
            // The id is not used until Adapter is first read. That read creates one AtlasAdapter
            // with this id, and every later read returns the same instance.
            this.uniqueApplicationId = uniqueApplicationId;
        }

        /// <summary>
        /// Gets the adapter object.
        /// </summary>
        /// <value>
        /// The adapter object.
        /// </value>
        public IAtlasAdapter Adapter => this.adapter ?? (this.adapter = new AtlasAdapter(this.uniqueApplicationId));
    }
}
