// A plain stand-in of Jotunn holding only the members this mod calls, so that its code runs; not the real Jotunn.
// The mod imports these two namespaces but calls nothing in them; a namespace exists only with a
// type in it, so each holds an empty one.
namespace Jotunn.Extensions
{
    internal static class Imported
    {
    }
}

namespace Jotunn.Attributes
{
    internal static class Imported
    {
    }
}
