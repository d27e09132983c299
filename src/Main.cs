/*
 * Declares an empty Main class in the jalmevio namespace; it holds no members or behavior.
 */
namespace jalmevio
{
    public class Main
    {
    }
}
