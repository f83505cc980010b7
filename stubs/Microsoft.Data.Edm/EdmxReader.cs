// Stand-in for the OData v3 EDM library (Microsoft.Data.Edm), which no package registry here serves:
// reads an EDMX document (edmx:Edmx holding edmx:DataServices with CSDL Schema elements).
namespace Microsoft.Data.Edm.Csdl
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;
    using System.Xml.Linq;
    using Microsoft.Data.Edm.Validation;

    /// <summary>
    /// The stub only checks the edmx:Edmx and edmx:DataServices wrapper and keeps each Schema
    /// element as raw XML, unlike the library, which builds the model's types from the CSDL and
    /// reports errors in them.
    /// </summary>
    public static class EdmxReader
    {
        private static readonly XNamespace Edmx = "http://schemas.microsoft.com/ado/2007/06/edmx";

        public static bool TryParse(XmlReader reader, out IEdmModel model, out IEnumerable<EdmError> errors)
        {
            model = null;
            XElement root;
            try
            {
                root = XDocument.Load(reader).Root;
            }
            catch (XmlException e)
            {
                errors = new[] { new EdmError(e.Message) };
                return false;
            }

            var dataServices = root.Name == Edmx + "Edmx" ? root.Element(Edmx + "DataServices") : null;
            if (dataServices == null)
            {
                errors = new[] { new EdmError("The document is not an edmx:Edmx holding edmx:DataServices.") };
                return false;
            }

            var schemas = dataServices.Elements().Where(e => e.Name.LocalName == "Schema").ToList();
            if (schemas.Count == 0)
            {
                errors = new[] { new EdmError("edmx:DataServices holds no Schema.") };
                return false;
            }

            model = new EdmModel(schemas);
            errors = Enumerable.Empty<EdmError>();
            return true;
        }
    }
}
