/*
 * Named presets that configure an IDisplacementMapOperation from a parameter par. Each action
 * calls SetFunctions with closures over par. The functions take coordinates normalized to -1..+1
 * and return displacement in the same units, which DisplacementMapOperation scales by half the map
 * size.
 */
using System;
using IxriVia.Mathematics;

namespace IxriVia.ImageProcessing.Operations
{
	public static class WarpLenses
	{
		/// <summary>
		/// Predefined lenses for warped images. Diameter is normalized to -1..+1.
		/// The imaged object is an Equator. Day is to East or Right.
		/// Negative values are convex or inward, positive ones are concave or outward.
		/// </summary>
		public static readonly Tuple<string, Action<IDisplacementMapOperation, float>>[] Lenses = {
			new Tuple<string, Action<IDisplacementMapOperation, float>>("Center", (op, par) => {
				// Sine bulge that is 0 at the center and at the edges and fades toward the top and
				// bottom. par 0.5 gives no displacement; below it the bulge goes one way and above
				// it the other.
				op.SetFunctions(
					(x, y) => (float)Math.Sin(x * Math.PI) * (0.5f - par) * 0.5f * (1 - y * y),
					(x, y) => (float)Math.Sin(y * Math.PI) * (0.5f - par) * 0.5f * (1 - x * x));
			}),
			new Tuple<string, Action<IDisplacementMapOperation, float>>("Cone", (op, par) => {
				// par moves the row of strongest horizontal displacement: 0 puts it at y -0.9 and
				// 1 at y +0.9.
				op.SetFunctions(
					(x, y) => (float)Math.Sin(x * Math.PI) * -0.39999998f * 0.5f * (1 - RealMath.Sqr(y + 0.9f - 1.8f * par)),
					(x, y) => (float)Math.Sin(y * Math.PI) * -0.39999998f * 0.5f * (1 - RealMath.Sqr(x)));
			}),
			new Tuple<string, Action<IDisplacementMapOperation, float>>("Horizontal", (op, par) => {
				op.SetFunctions(
					(x, y) => (float)Math.Sin(x * Math.PI) * (0.5f - par) * 0.5f * (1 - y * y),
					(x, y) => 0);
			}),
			new Tuple<string, Action<IDisplacementMapOperation, float>>("Wrinkle", (op, par) => {
				// Below 0.5, rows shift horizontally in a fine ripple; above it, columns shift
				// vertically. At exactly 0.5 the vertical case runs with zero amplitude.
				if (par < 0.5f)
					op.SetFunctions(
						(x, y) => (float)Math.Sin(y * 50) * (0.5f - par) * 0.08f,
						(x, y) => 0);
				else
					op.SetFunctions(
						(x, y) => 0,
						(x, y) => (float)Math.Sin(x * 50) * (par - 0.5f) * 0.08f);
			}),
			new Tuple<string, Action<IDisplacementMapOperation, float>>("Twirl", (op, par) => {

				op.SetFunctions((x, y) => {
					var r = Math.Sqrt(x * x + y * y);
					// Rotation angle a = par * (2r - 1). Example: par 1 gives -1 radian at the
					// center, 0 at r 0.5 and +1 at r 1. The result is the rotated point minus the
					// original.
					var a = par * r - par * (1 - r);
					return x * (float)Math.Cos(a) - y * (float)Math.Sin(a) - x;
				}, (x, y) => {
					var r = Math.Sqrt(x * x + y * y);
					var a = par * r - par * (1 - r);
					return x * (float)Math.Sin(a) + y * (float)Math.Cos(a) - y;
				});
			})
		};
	}
}
