/*
 * Minimizes a function of a parameter vector without derivatives by alternating exploratory moves,
 * which probe each coordinate one step either way, with pattern moves that jump further along the
 * last successful direction. lastFoundParams and lastResult hold the best confirmed base point,
 * while param and result hold the point being explored. A successful sweep grows the step by 1
 * percent; a failed one restores the base point and halves the step.
 */
using System;
using System.Linq;
using System.Text;

namespace IxriVia.Mathematics.Optimization
{
    public static class HookeJeevesOptimization
    {
        /// <summary>
        /// param is changed in place and holds the best point found on return. The evaluation
        /// budget is checked only after a full sweep, so it can be exceeded by up to 2·param.Length
        /// + 1 calls.
        /// </summary>
        public static double Optimize(double[] param, Func<double[], double> evaluateFunc, double stepSize, int maxFuncEvalCount, double minStep = 0, double minFuncVal = Double.NegativeInfinity, System.Text.StringBuilder traceLog = null)
        {
            double result = evaluateFunc(param);
            maxFuncEvalCount--;
            int[] paramStepSign = new int[param.Length];
            for (int i = 0; i < param.Length; i++)
                paramStepSign[i] = 1;
            double[] lastFoundParams = new double[param.Length];
            double lastResult = result;
            Array.Copy(param, lastFoundParams, param.Length);


            Action exploratoryMoves = delegate()
            {
                for (int i = 0; i < param.Length; i++)
                {
                    double value = param[i];
                    param[i] = value + paramStepSign[i] * stepSize;
                    double r = evaluateFunc(param);
                    maxFuncEvalCount--;
                    // A coordinate change is kept only if it strictly lowers result; when the
                    // opposite direction wins, the sign flips so that direction is tried first on
                    // the next sweep.
                    if (r < result)
                    {
                        result = r;
                    }
                    else
                    {
                        param[i] = value - paramStepSign[i] * stepSize;
                        r = evaluateFunc(param);
                        maxFuncEvalCount--;
                        if (r < result)
                        {
                            result = r;
                            paramStepSign[i] = -paramStepSign[i];
                        }
                        else
                        {
                            param[i] = value;
                        }
                    }
                }
            };
            exploratoryMoves();
            do
            {
                if (result < lastResult)
                {
                    lastResult = result;

                    // Pattern move
                    for (int i = 0; i < param.Length; i++)
                    {
                        // Reflects the new point away from the old base: base 1 and explored point
                        // 3 give 5, and 3 becomes the new base.
                        double temp = param[i] + (param[i] - lastFoundParams[i]);
                        lastFoundParams[i] = param[i];
                        param[i] = temp;
                    }
                    // The pattern point is taken even if worse; the next sweep explores around it
                    // and the following check against lastResult decides whether it is kept.
                    result = evaluateFunc(param);
                    maxFuncEvalCount--;
                    stepSize *= 1.01;
                }
                else
                {
                    // Resetting result makes the next sweep improve on the base point's own value.
                    result = lastResult;
                    Array.Copy(lastFoundParams, param, param.Length);

                    stepSize *= 0.5;
                }
                exploratoryMoves();

                if (traceLog != null)
                    traceLog.AppendLine(maxFuncEvalCount + " " + Math.Min(result, lastResult).ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + stepSize.ToString(System.Globalization.CultureInfo.InvariantCulture));

            } while (maxFuncEvalCount > 0 && stepSize >= minStep && lastResult > minFuncVal);
            // The last sweep may have ended worse than the base point, so the better of the two is
            // returned.
            if (lastResult < result)
            {
                result = lastResult;
                Array.Copy(lastFoundParams, param, param.Length);
            }
            return result;

        }
    }
}
