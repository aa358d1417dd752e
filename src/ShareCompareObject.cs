/*
 * Pairs a classroom with a destination as a value key, so shares visible to the same pair match.
 */
namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// The classroom and destination a share is visible to.
    /// </summary>
    internal class ShareCompareObject
    {
        public object Classroom;
        public object Dest;

        public ShareCompareObject(object a_Classroom, object a_Dest)
        {
            this.Classroom = a_Classroom;
            this.Dest = a_Dest;
        }

        /// <summary>
        /// Equal when both fields are equal by object.Equals, where null matches only null.
        /// ShareItem relies on this through ArrayList.Contains.
        /// </summary>
        public override bool Equals(object o)
        {
            ShareCompareObject other = o as ShareCompareObject;
            return other != null && object.Equals(Classroom, other.Classroom) && object.Equals(Dest, other.Dest);
        }

        public override int GetHashCode()
        {
            // A null field counts as 0, so objects that are equal always get the same hash.
            return (Classroom == null ? 0 : Classroom.GetHashCode()) ^ (Dest == null ? 0 : Dest.GetHashCode());
        }
    }
}
