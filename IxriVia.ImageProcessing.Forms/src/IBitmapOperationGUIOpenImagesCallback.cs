/*
 * Adds a host-set callback yielding more bitmaps to an operation dialog.
 */
using System;
using System.Collections.Generic;

namespace IxriVia.ImageProcessing.Forms
{
	public interface IBitmapOperationGUIOpenImagesCallback : IBitmapOperationGUI
	{
		Func<IEnumerable<PlanarBitmap>> OpenImagesCallback { set; }
	}
}
