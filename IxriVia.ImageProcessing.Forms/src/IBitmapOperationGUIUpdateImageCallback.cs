/*
 * Adds a host-set callback that receives a bitmap from the dialog.
 */
using System;

namespace IxriVia.ImageProcessing.Forms
{
	public interface IBitmapOperationGUIUpdateImageCallback : IBitmapOperationGUI
	{
		Action<PlanarBitmap> UpdateImageCallback { set; }
	}
}
