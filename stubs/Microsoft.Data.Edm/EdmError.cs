// Stand-in for the OData v3 EDM library (Microsoft.Data.Edm), which no package registry here serves:
// an error found while reading a model.
namespace Microsoft.Data.Edm.Validation
{
    public class EdmError
    {
        public EdmError(string errorMessage)
        {
            this.ErrorMessage = errorMessage;
        }

        public string ErrorMessage { get; }

        public override string ToString() => this.ErrorMessage;
    }
}
