using System.Collections;

namespace SYNEVEL.FileUtility
{
    /// <summary>
    /// The ranges of a file that were added, kept sorted and merged. A receiver adds what arrived
    /// and asks GetMissing for the gaps; a sender adds the pieces its receivers report missing and
    /// takes them back with TakeAdded to resend them.
    /// </summary>
    internal class Tracker
    {
        private ArrayList m_Ranges;

        private int m_Length;

        public Tracker(int a_Length)
        {
            m_Length = a_Length;
            m_Ranges = new ArrayList();
        }

        public void Add(int a_Pos, int a_Len)
        {
            lock (m_Ranges)
            {
                int v_Start = a_Pos;
                int v_End = a_Pos + a_Len;
                int i = 0;
                // Skip the ranges that end before this one starts, then swallow every range that
                // overlaps or touches it.
                while (i < m_Ranges.Count && (m_Ranges[i] as Missing).Pos + (m_Ranges[i] as Missing).Len < v_Start)
                {
                    i++;
                }
                while (i < m_Ranges.Count && (m_Ranges[i] as Missing).Pos <= v_End)
                {
                    Missing v_Range = m_Ranges[i] as Missing;
                    v_Start = System.Math.Min(v_Start, v_Range.Pos);
                    v_End = System.Math.Max(v_End, v_Range.Pos + v_Range.Len);
                    m_Ranges.RemoveAt(i);
                }
                if (v_End > v_Start)
                {
                    m_Ranges.Insert(i, new Missing(v_Start, v_End - v_Start));
                }
            }
        }

        /// <summary>
        /// The gaps between 0 and the length that no added range covers, in order.
        /// </summary>
        public ArrayList GetMissing()
        {
            lock (m_Ranges)
            {
                ArrayList v_Missing = new ArrayList();
                int v_Pos = 0;
                foreach (Missing v_Range in m_Ranges)
                {
                    if (v_Range.Pos > v_Pos)
                    {
                        v_Missing.Add(new Missing(v_Pos, v_Range.Pos - v_Pos));
                    }
                    v_Pos = System.Math.Max(v_Pos, v_Range.Pos + v_Range.Len);
                }
                if (v_Pos < m_Length)
                {
                    v_Missing.Add(new Missing(v_Pos, m_Length - v_Pos));
                }
                return v_Missing;
            }
        }

        /// <summary>
        /// The added ranges, in order; the tracker is empty afterwards.
        /// </summary>
        public ArrayList TakeAdded()
        {
            lock (m_Ranges)
            {
                ArrayList v_Added = new ArrayList(m_Ranges);
                m_Ranges.Clear();
                return v_Added;
            }
        }

        /// <summary>
        /// How many bytes the added ranges cover.
        /// </summary>
        public int Count
        {
            get
            {
                lock (m_Ranges)
                {
                    int v_Count = 0;
                    foreach (Missing v_Range in m_Ranges)
                    {
                        v_Count += v_Range.Len;
                    }
                    return v_Count;
                }
            }
        }
    }
}
