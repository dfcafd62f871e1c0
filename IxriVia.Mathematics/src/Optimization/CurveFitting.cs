using System;

namespace IxriVia.Mathematics.Optimization
{
    public static class CurveFitting
    {

        /// <summary>
        /// Fits a curve to data. The curve model is specified by the function <paramref name="curveFunc"/>.
        /// The Optimization procedure is the Hooke-Jeeves method.
        /// </summary>
        /// <param name="x">The x values of the curve points.</param>
        /// <param name="y">The y values of the curve points.</param>
        /// <param name="param">The parameters of the curve. The initial guess.</param>
        /// <param name="stepSize">The first step size that the hooke-jeeves method uses.</param>
        /// <param name="maxFuncEvalCount">The limit for the number of function evaluations (queries of the curve model).</param>
        /// <param name="minStep">The minimum step size that needs to be reached for an early termination of the optimization.</param>
        public static double OptimizeCurveParams(double[] x, double[] y, double[] weights, double[] param, Func<double, double[], double> curveFunc, double stepSize, int maxFuncEvalCount, double minStep)
        {
            // Minimizes the weighted sum of squared residuals over the x/y pairs. param is updated
            // in place and holds the best parameters found.
            return HookeJeevesOptimization.Optimize(param,
                p =>
                {
                    double s = 0;
                    // y and weights are indexed by the same i, so both must be at least as long as
                    // x.
                    for (int i = 0; i < x.Length; i++)
                    {
                        s += (RealMath.Sqr(curveFunc(x[i], p) - y[i]) * weights[i]);
                    }
                    return s;
                }, stepSize, maxFuncEvalCount, minStep);
        }

    }
}
