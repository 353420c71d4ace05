// Stand-in for the game's Splatform and GUIFramework namespaces (the game is not available here).
// Version A imports both but uses nothing from them; one anchor type each makes the namespace
// exist in the stub assembly so that the `using` lines compile.
namespace Splatform
{
    internal static class NamespaceAnchor
    {
    }
}

namespace GUIFramework
{
    internal static class NamespaceAnchor
    {
    }
}
