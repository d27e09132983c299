/*
 * Holds an empty class whose Execute method does nothing.
 */
namespace jalmevio.Components
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
