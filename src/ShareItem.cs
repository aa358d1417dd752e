using System.Collections;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// A shared folder and the classrooms and destinations it is shared with. Two items are equal
    /// when their names are equal and they have a compare object in common; the path is not
    /// compared, so RemoveShare can find a share by name alone.
    /// </summary>
    internal class ShareItem : IShareItem
    {
        private ArrayList m_CompareObjects;

        public ShareItem(string a_Path, string a_Name, int a_AccessRights)
        {
            Path = a_Path;
            Name = a_Name;
            AccessRights = a_AccessRights;
            m_CompareObjects = new ArrayList();
        }

        public string Path { get; set; }

        public string Name { get; set; }

        public int AccessRights { get; set; }

        public void AddCompareObject(ShareCompareObject a_CompareObject)
        {
            if (m_CompareObjects.Contains(a_CompareObject) == false)
            {
                m_CompareObjects.Add(a_CompareObject);
            }
        }

        public bool ContainsCompareObject(ShareCompareObject a_CompareObject)
        {
            return m_CompareObjects.Contains(a_CompareObject);
        }

        public override bool Equals(object o)
        {
            ShareItem other = o as ShareItem;
            if (other == null || string.Equals(Name, other.Name) == false)
            {
                return false;
            }
            foreach (ShareCompareObject v_Compare in other.m_CompareObjects)
            {
                if (ContainsCompareObject(v_Compare) == true)
                {
                    return true;
                }
            }
            return false;
        }

        public override int GetHashCode()
        {
            return Name == null ? 0 : Name.GetHashCode();
        }
    }
}
