using System;
using System.IO;

namespace BradeBex.General
{
    /// <summary>
    /// Shares 0..1 stored as ushort fractions of 65535 (truncated), depth values per cell, for the
    /// cells 0 &lt;= row &lt;= col &lt; Size. On a depth-2 table, layer 2 is the third player's
    /// share: 1 minus the two stored ones.
    /// </summary>
    public class CompressedTriangleArray
    {
        private int m_size;
        private int m_depth;
        private ushort[] m_values;

        public CompressedTriangleArray(int size, int depth)
        {
            m_size = size;
            m_depth = depth;
            m_values = new ushort[size * (size + 1) / 2 * depth];
        }

        public int Size
        {
            get { return m_size; }
        }

        public double GetValue(int row, int col)
        {
            return GetValue(row, col, 0);
        }

        public double GetValue(int row, int col, int layer)
        {
            if (2 == m_depth && 2 == layer)
            {
                return 1.0 - GetValue(row, col, 0) - GetValue(row, col, 1);
            }
            return m_values[ValueIndex(row, col, layer)] / (double)ushort.MaxValue;
        }

        public void SetValue(int row, int col, double value)
        {
            SetValue(row, col, 0, value);
        }

        public void SetValue(int row, int col, int layer, double value)
        {
            m_values[ValueIndex(row, col, layer)] = (ushort)(ushort.MaxValue * value);
        }

        /// <summary>
        /// Takes the stored fixed-point value as is, into layer 0.
        /// </summary>
        public void SetValue(int row, int col, ushort value)
        {
            m_values[ValueIndex(row, col, 0)] = value;
        }

        /// <summary>
        /// Little-endian ushorts: row 0..Size-1, col row..Size-1, layer 0..depth-1.
        /// </summary>
        public void Save(BinaryWriter writer)
        {
            foreach (ushort value in m_values)
            {
                writer.Write(value);
            }
        }

        /// <summary>
        /// Reads the order Save writes and advances index past it.
        /// </summary>
        public void Load(ref byte[] data, ref int index)
        {
            for (int i = 0; i < m_values.Length; i++)
            {
                m_values[i] = (ushort)(data[index] + (data[index + 1] << 8));
                index += 2;
            }
        }

        private int ValueIndex(int row, int col, int layer)
        {
            if (layer < 0 || layer >= m_depth)
            {
                throw new IndexOutOfRangeException(string.Format("Layer {0} is outside depth {1}", layer, m_depth));
            }
            return GenericCompressedTriangleArray<ushort>.CellIndex(row, col, m_size) * m_depth + layer;
        }
    }
}
