/*
 * Looks up a number from sample points keyed by doubles, blending linearly between neighbouring
 * samples. It works either along one row-key axis or on a row-key by column-key grid. The one-key
 * GetValue clamps to the end values and otherwise interpolates between the two keys around the
 * query. The two-key GetValue brackets each key with GetRange, interpolates along the rows at the
 * low and high bracketing columns, then blends those two results across the columns. The searches
 * assume each key array is sorted ascending.
 */
namespace BradeBex.General
{
    /// <summary>
    /// Summary description for ContinuousValueTable.
    /// </summary>
    public class ContinuousValueTable
    {
        /// <summary>
        /// Row keys, ascending; position i lines up with m_values1D[i] and with the first index of
        /// m_values2D.
        /// </summary>
        private double[] m_rowKeys;
        private double[] m_colKeys;
        private double[] m_values1D;
        /// <summary>
        /// Indexed [row, column]; only the two-key GetValue reads it.
        /// </summary>
        private double[,] m_values2D;

        public ContinuousValueTable(double[] rowKeys, double[] values)
        {
            m_rowKeys = rowKeys;
            m_values1D = values;
        }

        /// <summary>
        /// m_values1D stays null here, so the one-key GetValue throws NullReferenceException until
        /// Values1D is set.
        /// </summary>
        public ContinuousValueTable(double[] rowKeys, double[] colKeys, double[,] values)
        {
            m_rowKeys = rowKeys;
            m_colKeys = colKeys;
            m_values2D = values;
        }

        public double[] RowKeys
        {
            get { return m_rowKeys; }
        }

        public double[] ColumnKeys
        {
            get { return m_colKeys; }
        }

        public double[] Values1D
        {
            get { return m_values1D; }
            set { m_values1D = value; }
        }

        public double[,] Values2D
        {
            get { return m_values2D; }
            set { m_values2D = value; }
        }

        /// <summary>
        /// Maps delta from the span low..high onto lowValue..highValue without clamping, so a delta
        /// outside the span extrapolates; equal keys skip the division and give lowValue. Example:
        /// delta 15, low 10, high 20, values 100 and 200 give relDelta 0.5 and 150.
        /// </summary>
        static double ComputeLinearInterpolation(double delta, double low, double high, double lowValue, double highValue)
        {
            if (high == low) return lowValue;
            double relDelta = (delta - low) / (high - low);
            return relDelta * (highValue - lowValue) + lowValue;
        }

        static double ComputeLinearInterpolation(double rowKey, int col, double[] rowKeys, double[,] values)
        {
            int numRows = rowKeys.Length;
            double delta = 0.0;
            int rowLowKeyIndex = numRows - 1;
            int rowHighKeyIndex = numRows - 1;
            for (int row = 0; row < numRows - 1; row++)
            {
                if (rowKey <= rowKeys[row])
                {
                    delta = 0;
                    rowLowKeyIndex = row;
                    rowHighKeyIndex = row;
                    break;
                }
                else if (rowKey < rowKeys[row + 1])
                {
                    delta = rowKey / (rowKeys[row + 1] - rowKeys[row]);
                    rowLowKeyIndex = row;
                    rowHighKeyIndex = row + 1;
                    break;
                }
            }

            return ComputeLinearInterpolation(delta, 
                                        rowKeys[rowLowKeyIndex],
                                        rowKeys[rowHighKeyIndex],
                                        values[rowLowKeyIndex, col],
                                        values[rowHighKeyIndex, col]);
        }

        /// <summary>
        /// Sets the indices of the keys that bracket key: both 0 at or below the first key, both
        /// the last index at or above the last key, one index on an exact interior match, else a
        /// neighbouring pair. Example with keys {0, 10, 20}: key 5 gives 0 and 1, key 10 gives 1
        /// and 1, key 25 gives 2 and 2.
        /// </summary>
        static void GetRange(ref int minIndex, ref int maxIndex, double key, double[] keys)
        {
            int numRows = keys.Length;
            minIndex = numRows - 1;
            maxIndex = numRows - 1;
            for (int row = 0; row < numRows - 1; row++)
            {
                if (key <= keys[row])
                {
                    minIndex = row;
                    maxIndex = row;
                    break;
                }
                else if (key < keys[row + 1])
                {
                    minIndex = row;
                    maxIndex = row + 1;
                    break;
                }
            }
        }

        /// <summary>
        /// Needs non-empty m_rowKeys and at least as many values. Example with keys {0, 10, 20} and
        /// values {1, 3, 7}: rowKey 15 passes row 0, stops at row 1 because 15 &lt;= 20, and
        /// interpolates 3..7 at 0.5 to give 5.
        /// </summary>
        public double GetValue(double rowKey)
        {
            int numRows = m_rowKeys.Length;
            if (rowKey <= m_rowKeys[0])
            {
                return m_values1D[0];
            }
            else if (rowKey >= m_rowKeys[numRows - 1])
            {
                return m_values1D[numRows - 1];
            }

            double result = m_values1D[numRows - 1];
            for (int row = 0; row < numRows - 1; row++)
            {
                double rowLowKey = m_rowKeys[row];
                double rowHighKey = m_rowKeys[row + 1];
                // Keys below the first were handled above, so the first upper key at or above
                // rowKey marks the segment.
                if (rowKey <= rowHighKey)
                {
                    double valueLow = m_values1D[row];
                    double valueHigh = m_values1D[row + 1];
                    result = ComputeLinearInterpolation(rowKey, rowLowKey, rowHighKey, valueLow, valueHigh);
                    break;
                }
            }
            return result;
        }

        public double GetValue(double rowKey, double colKey)
        {
            int rowMinIndex = -1, rowMaxIndex = -1;
            int colMinIndex = -1, colMaxIndex = -1;

            // With an empty key array GetRange leaves -1 and the lookups below throw
            // IndexOutOfRangeException.
            GetRange(ref rowMinIndex, ref rowMaxIndex, rowKey, m_rowKeys);
            GetRange(ref colMinIndex, ref colMaxIndex, colKey, m_colKeys);

            double relRowDelta = (rowMinIndex == rowMaxIndex) ? (0) : (rowKey / (rowMaxIndex - rowMinIndex));
            double relColDelta = (colMinIndex == colMaxIndex) ? (0) : (colKey / (colMaxIndex - colMinIndex));

            // When a key hits a single index, the low and high rows or columns are the same cell,
            // so the blend reduces to that cell's value.
            double leftInterpolatedValue = ComputeLinearInterpolation(relRowDelta,
                                                                      m_rowKeys[rowMinIndex],
                                                                      m_rowKeys[rowMaxIndex],
                                                                      m_values2D[rowMinIndex, colMinIndex],
                                                                      m_values2D[rowMaxIndex, colMinIndex]);

            double rightInterpolatedValue = ComputeLinearInterpolation(relRowDelta,
                                                                      m_rowKeys[rowMinIndex],
                                                                      m_rowKeys[rowMaxIndex],
                                                                      m_values2D[rowMinIndex, colMaxIndex],
                                                                      m_values2D[rowMaxIndex, colMaxIndex]);

            double result = ComputeLinearInterpolation(relColDelta, m_colKeys[colMinIndex], m_colKeys[colMaxIndex], leftInterpolatedValue, rightInterpolatedValue);
            return result;
        }
    }
}
