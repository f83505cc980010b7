// Stand-in for the OData v3 EDM library (Microsoft.Data.Edm), which no package registry here serves:
// the model that EdmxReader reads, holding the schemas of the document.
namespace Microsoft.Data.Edm
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public interface IEdmModel
    {
    }

    internal class EdmModel : IEdmModel
    {
        public EdmModel(IEnumerable<XElement> schemas)
        {
            this.Schemas = schemas.ToList();
        }

        public IList<XElement> Schemas { get; }
    }
}
