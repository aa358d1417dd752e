namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A range of bytes within a file: Len bytes from Pos.
    /// </summary>
    internal class Missing
    {
        public int Pos;

        public int Len;

        public Missing(int a_Pos, int a_Len)
        {
            Pos = a_Pos;
            Len = a_Len;
        }
    }
}
