// Stand-in for KeePassLib, which no registry here serves: only what GallaLin calls, written from its callers.

namespace KeePassLib.Interfaces
{
    public interface IStatusLogger { }
}

// Callers import these two namespaces but use nothing in them; the empty classes only make them exist.
namespace KeePassLib.Cryptography.PasswordGenerator
{
    internal static class NamespaceMarker { }
}

namespace KeePassLib.Resources
{
    internal static class NamespaceMarker { }
}
