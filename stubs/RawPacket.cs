// Stand-in for the maker's STM library, which is not available here: RawPacket, a typed property
// list that turns into bytes and back. Each property is written as its type (int), a kind byte,
// the value's length (int) and the value's bytes; ints and enums as 4 bytes, strings as UTF-8,
// bools as one byte, byte arrays as they are, null as no bytes.
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace STM.Objects
{
}

namespace STM
{
    public class RawPacket
    {
        private const byte KIND_NULL = 0;
        private const byte KIND_INT = 1;
        private const byte KIND_STRING = 2;
        private const byte KIND_BOOL = 3;
        private const byte KIND_BYTES = 4;

        private ArrayList m_Properties;

        public RawPacket()
        {
            m_Properties = new ArrayList();
        }

        /// <summary>
        /// Reads the properties back from bytes made by Data.
        /// </summary>
        public RawPacket(byte[] a_Data)
        {
            m_Properties = new ArrayList();
            int v_Pos = 0;
            while (v_Pos < a_Data.Length)
            {
                int v_Type = BitConverter.ToInt32(a_Data, v_Pos);
                byte v_Kind = a_Data[v_Pos + 4];
                int v_Length = BitConverter.ToInt32(a_Data, v_Pos + 5);
                v_Pos += 9;
                if (v_Length < 0 || v_Length > a_Data.Length - v_Pos)
                {
                    throw new ArgumentException("Packet is truncated");
                }
                m_Properties.Add(new Property(v_Type, v_Kind, a_Data, v_Pos, v_Length));
                v_Pos += v_Length;
            }
        }

        public void Add(Property a_Property)
        {
            m_Properties.Add(a_Property);
        }

        /// <summary>
        /// The first property of the given type, or null.
        /// </summary>
        public Property GetType(int a_Type)
        {
            int v_Index = IndexOf(a_Type);
            return v_Index == -1 ? null : (Property)m_Properties[v_Index];
        }

        /// <summary>
        /// The index of the first property of the given type, or -1.
        /// </summary>
        public int IndexOf(int a_Type)
        {
            for (int i = 0; i < m_Properties.Count; i++)
            {
                if (((Property)m_Properties[i]).Type == a_Type)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// The property at the given index, or null past the end.
        /// </summary>
        public Property GetAt(int a_Index)
        {
            return (a_Index >= 0 && a_Index < m_Properties.Count) ? (Property)m_Properties[a_Index] : null;
        }

        public byte[] Data
        {
            get
            {
                MemoryStream v_Stream = new MemoryStream();
                BinaryWriter v_Writer = new BinaryWriter(v_Stream);
                foreach (Property v_Prop in m_Properties)
                {
                    v_Writer.Write(v_Prop.Type);
                    v_Writer.Write(v_Prop.Kind);
                    v_Writer.Write(v_Prop.DataLength);
                    v_Writer.Write(v_Prop.OriginalData, v_Prop.DataIndex, v_Prop.DataLength);
                }
                v_Writer.Flush();
                return v_Stream.ToArray();
            }
        }

        public class Property
        {
            public readonly int Type;

            internal readonly byte Kind;

            private byte[] m_Data;

            private int m_Index;

            private int m_Length;

            /// <summary>
            /// A value of null, int, an enum (kept as its number), string, bool or byte[].
            /// </summary>
            public Property(int a_Type, object a_Value)
            {
                Type = a_Type;
                if (a_Value == null)
                {
                    Kind = KIND_NULL;
                    m_Data = new byte[0];
                }
                else if (a_Value is int || a_Value is Enum)
                {
                    Kind = KIND_INT;
                    m_Data = BitConverter.GetBytes(Convert.ToInt32(a_Value));
                }
                else if (a_Value is string)
                {
                    Kind = KIND_STRING;
                    m_Data = Encoding.UTF8.GetBytes((string)a_Value);
                }
                else if (a_Value is bool)
                {
                    Kind = KIND_BOOL;
                    m_Data = new byte[] { (byte)((bool)a_Value ? 1 : 0) };
                }
                else if (a_Value is byte[])
                {
                    Kind = KIND_BYTES;
                    m_Data = (byte[])a_Value;
                }
                else
                {
                    throw new ArgumentException("Unsupported property value: " + a_Value.GetType());
                }
                m_Index = 0;
                m_Length = m_Data.Length;
            }

            internal Property(int a_Type, byte a_Kind, byte[] a_Data, int a_Index, int a_Length)
            {
                Type = a_Type;
                Kind = a_Kind;
                m_Data = a_Data;
                m_Index = a_Index;
                m_Length = a_Length;
            }

            public object Value
            {
                get
                {
                    switch (Kind)
                    {
                        case KIND_INT:
                            return BitConverter.ToInt32(m_Data, m_Index);
                        case KIND_STRING:
                            return Encoding.UTF8.GetString(m_Data, m_Index, m_Length);
                        case KIND_BOOL:
                            return m_Data[m_Index] != 0;
                        case KIND_BYTES:
                            return Data;
                        default:
                            return null;
                    }
                }
            }

            public string ValueString
            {
                get
                {
                    object v_Value = Value;
                    return v_Value == null ? null : v_Value.ToString();
                }
            }

            public int ValueInt
            {
                get { return Convert.ToInt32(Value); }
            }

            public bool Get
            {
                get { return Convert.ToBoolean(Value); }
            }

            /// <summary>
            /// A copy of the value's bytes.
            /// </summary>
            public byte[] Data
            {
                get
                {
                    byte[] v_Data = new byte[m_Length];
                    Buffer.BlockCopy(m_Data, m_Index, v_Data, 0, m_Length);
                    return v_Data;
                }
            }

            /// <summary>
            /// The buffer the value lies in, at DataIndex for DataLength bytes.
            /// </summary>
            public byte[] OriginalData
            {
                get { return m_Data; }
            }

            public int DataIndex
            {
                get { return m_Index; }
            }

            public int DataLength
            {
                get { return m_Length; }
            }
        }
    }
}
