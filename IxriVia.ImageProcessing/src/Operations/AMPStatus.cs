/*
 * Three-state status; Unknown, the zero value, is the default.
 */
namespace IxriVia.ImageProcessing.Operations
{
    public enum AMPStatus { Unknown, Enabled, Disabled }
}
