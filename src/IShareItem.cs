/*
 * Describes a share entry: a settable path, name and integer access-rights value.
 */
using IXVIRO.Serialization;

namespace SYNEVEL.FileUtility
{
    public interface IShareItem {
        string Path { get; set; }
        string Name { get; set; }
        int AccessRights { get; set; }
    }
}
