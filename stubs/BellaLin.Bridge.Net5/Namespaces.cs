// Stand-in for BellaLin.Bridge.Net5 (the maker's bridge library, not served by any registry):
// namespaces the product's files import without using a type from them.
namespace BellaLin.Bridge.Net5
{
    internal static class NamespaceMarker
    {
    }
}

namespace BellaLin.Bridge.Net5.Interfaces
{
    internal static class NamespaceMarker
    {
    }
}

namespace BellaLin.Bridge.Net5.Movement
{
    internal static class NamespaceMarker
    {
    }
}

namespace BellaLin.Bridge.Net5.Validation
{
    internal static class NamespaceMarker
    {
    }
}
