using System;

namespace BradeBex.General
{
    /// <summary>
    /// Holds only the cells 0 &lt;= row &lt;= col &lt; Width, row by row. Any other cell throws
    /// IndexOutOfRangeException, as an array index does.
    /// </summary>
    public class GenericCompressedTriangleArray<T>
    {
        private int m_width;
        private T[] m_values;

        public GenericCompressedTriangleArray(int width)
        {
            m_width = width;
            m_values = new T[width * (width + 1) / 2];
        }

        public int Width
        {
            get { return m_width; }
        }

        public T GetValue(int row, int col)
        {
            return m_values[CellIndex(row, col, m_width)];
        }

        public void SetValue(int row, int col, T value)
        {
            m_values[CellIndex(row, col, m_width)] = value;
        }

        /// <summary>
        /// Rows before row hold width, width - 1, ... cells.
        /// </summary>
        internal static int CellIndex(int row, int col, int width)
        {
            if (row < 0 || row > col || col >= width)
            {
                throw new IndexOutOfRangeException(string.Format("Cell ({0}, {1}) is outside the triangle of width {2}", row, col, width));
            }
            return row * width - row * (row - 1) / 2 + (col - row);
        }
    }
}
