namespace BradeBex.General
{
    public class MathUtil
    {
        /// <summary>
        /// The value at x on the line through (x0, y0) and (x1, y1). Equal brackets give y0, as when
        /// x is itself a sample or at the top of a grid.
        /// </summary>
        public static double ComputeLinearInterpolation(double x, double x0, double x1, double y0, double y1)
        {
            if (x0 == x1)
            {
                return y0;
            }
            return y0 + (x - x0) * (y1 - y0) / (x1 - x0);
        }

        public static double Clamp(double value, double min, double max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }
    }
}
