/*
 * Accumulates count, sum and sum of squares so the mean and population variance of a stream of
 * values come out without storing them.
 */
using System;

namespace IxriVia.Mathematics
{
    public struct VarianceUpdater
    {
        #region Private Variables
        
        int	 _count;
        double _sum;
        double _sqrSum;

        #endregion Private Variables

        #region Properties

        public double Sum
        {
            get { return _sum;	    }
        }

        #endregion Properties
        
        public void Add(double Value)
        {
            _sum    += Value;
            _sqrSum += RealMath.Sqr(Value);
            _count	++;
        }

        public double Average()
        {
            return _sum / _count;
        }

        public double StdDev()
        {
            return Math.Sqrt(Variance());
        }

        public double Variance()
        {
            // Values 1 and 3 give 10 / 2 − 2² = 1; with no values this is NaN.
            return _sqrSum / _count - RealMath.Sqr(Average());
        }

    }
}
