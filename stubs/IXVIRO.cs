// Stand-in for the maker's IXVIRO libraries, which are not available here: the peer identity
// that a host passes in as sender, and the namespaces that using lines name.
namespace IXVIRO.Objects
{
    /// <summary>
    /// A peer. The host passes the same object for the same peer; equality is the object's own.
    /// </summary>
    public interface IUser
    {
    }
}

namespace IXVIRO.Net
{
}

namespace IXVIRO.Serialization
{
}
