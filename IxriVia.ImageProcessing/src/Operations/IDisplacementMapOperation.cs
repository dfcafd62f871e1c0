/*
 * Takes two float functions of two floats, named dx and dy.
 */
using System;

namespace IxriVia.ImageProcessing.Operations
{
    public interface IDisplacementMapOperation
    {
        void SetFunctions(Func<float, float, float> dx, Func<float, float, float> dy);
    }
}
