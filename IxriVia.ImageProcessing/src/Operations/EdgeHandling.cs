/*
 * Two edge modes; Clamp, the zero value, is the default.
 */
namespace IxriVia.ImageProcessing.Operations
{
    public enum EdgeHandling { Clamp, Warp }
}
