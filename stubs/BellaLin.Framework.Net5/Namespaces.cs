// Stand-in for BellaLin.Framework.Net5 (the maker's framework library, not served by any registry):
// namespaces the product's files import without using a type from them.
namespace BellaLin.Framework.Net5
{
    internal static class NamespaceMarker
    {
    }
}

namespace BellaLin.Framework.Net5.Threading
{
    internal static class NamespaceMarker
    {
    }
}
