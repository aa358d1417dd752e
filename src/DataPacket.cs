/*
 * A plain holder of a byte array, a length and a position, with no behavior.
 */
namespace SYNEVEL.FileUtility
{
    internal class DataPacket
    {
        public byte[] Data;

        public int Length;

        public int Position;
    }
}
