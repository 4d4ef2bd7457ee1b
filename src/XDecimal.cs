using System;

namespace templates
{
    /// <summary>
    /// Rounding to a digit position: a positive count is decimal places, a negative count is whole
    /// positions.
    /// </summary>
    public static class XDecimal
    {

        /// <summary>
        /// Округление до указанного разряда
        /// </summary>
        /// <param name="source"></param>
        /// <param name="count">положительное значение указывает число знаков после запятой, отрицательное - разряд до запятой. -2 -> сотни</param>
        /// <returns></returns>
        public static decimal Round(this decimal source, int count)
        {
            if (count >= 0)
                return Math.Round(source, count);

            // Example: count -2 gives coef 100, so 1250 becomes 12.5, which Math.Round takes to 12
            // (banker's rounding), giving 1200.
            decimal coef = (decimal)Math.Pow(10, (-count)); // для count=-2 coef=100
            return Math.Round(source / coef) * coef; // для count=-2 округление до сотен
        }

        /// <summary>
        /// Округление в верхuю сторону до указанного разряда (положительные или отрицательные)
        /// </summary>
        /// <param name="source"></param>
        /// <param name="count">положительное значение указывает число знаков после запятой, отрицательное - разряд до запятой. -2 -> сотни</param>
        /// <returns></returns>
        public static decimal Ceiling(this decimal source, int count)
        {
            decimal coef;
            if (count >= 0)
            {
                // Example: 1.231 with count 2 gives 123.1, ceiling 124, result 1.24.
                coef = (decimal)Math.Pow(10, count);
                return Math.Ceiling(source * coef) / coef;
            }

            coef = (decimal)Math.Pow(10, (-count)); // для count=-2 coef=100
            return Math.Ceiling(source / coef) * coef; // для count=-2 округление до сотен
        }

        public static decimal Truncate(this decimal source, int count)
        {
            decimal coef;
            if (count >= 0)
            {
                coef = (decimal)Math.Pow(10, count);
                // Truncation goes toward zero, so -1.239 with count 2 gives -1.23.
                return Math.Truncate(source * coef) / coef;
            }

            coef = (decimal)Math.Pow(10, (-count)); // для count=-2 coef=100
            return Math.Truncate(source / coef) * coef; // для count=-2 округление до сотен
        }

        public static decimal Floor(this decimal source, int count)
        {
            decimal coef;
            if (count >= 0)
            {
                coef = (decimal)Math.Pow(10, count);
                // Floor goes toward negative infinity, so -1.231 with count 2 gives -1.24.
                return Math.Floor(source * coef) / coef;
            }

            coef = (decimal)Math.Pow(10, (-count)); // для count=-2 coef=100
            return Math.Floor(source / coef) * coef; // для count=-2 округление до сотен
        }

    }
}
