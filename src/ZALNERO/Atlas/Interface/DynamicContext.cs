/*
 * The one value of IContext.DynamicContext; None is value 0.
 */
namespace ZALNERO.Atlas.Interface
{
    public enum DynamicContext
    {
        None
    }
}
