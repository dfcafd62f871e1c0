/*
 * Extension helpers for forms and picture boxes. They find a form in an array and show a wait
 * cursor while an action runs. They also map points between a PictureBox's client area and its
 * image in the Normal, Zoom and CenterImage size modes. ControlToImage and ImageToControl use the
 * same scale and offset, so each undoes the other up to rounding.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace IxriVia.Utilities.GUI
{
    public static class ClassExtensions
    {
        /// <summary>
        /// Помогает найти индекс первого элемента в массиве данного типа
        /// </summary>
        /// <param name="formList">Массив форм</param>
        /// <param name="form">Форма</param>
        /// <returns>Индекс формы в массиве или -1, если форма не найдена</returns>
        public static int IndexOfFirst(this Form[] formList, Form form)
        {
            // Compares with ==, which for forms compares references, and returns the index of the
            // first match.
            for (int i = 0; i < formList.Count(); i++)
                if (form == formList[i])
                    return i;
            return -1;
        }

        public static Point ControlToImage(this PictureBox control, Point pt)
        {
            // Zoom and CenterImage read control.Image, so an image must be set; every other size
            // mode throws NotImplementedException.
            switch (control.SizeMode)
            {
                case PictureBoxSizeMode.Normal:
                    return pt;
                case PictureBoxSizeMode.Zoom:
                    // Zoom scales by the smaller ratio and centres the image. Example: a 200x100
                    // control with a 100x100 image gives kZoom 1 and offset (50, 0), so control
                    // point (60, 10) maps to image point (10, 10).
                    float kZoom = Math.Min(
                        (float)control.Width / control.Image.Width,
                        (float)control.Height / control.Image.Height);
                    PointF ofsZoom = new PointF(
                        (control.Width - control.Image.Width * kZoom) / 2,
                        (control.Height - control.Image.Height * kZoom) / 2);
                    return Point.Round(new PointF(
                        (pt.X - ofsZoom.X) / kZoom,
                        (pt.Y - ofsZoom.Y) / kZoom));
                case PictureBoxSizeMode.CenterImage:
                    float kCenter = 1;
                    // The offset is negative when the image is larger than the control.
                    PointF ofsCenter = new PointF(
                        (control.Width - control.Image.Width * kCenter) / 2,
                        (control.Height - control.Image.Height * kCenter) / 2);
                    return Point.Round(new PointF(
                        (pt.X - ofsCenter.X) / kCenter,
                        (pt.Y - ofsCenter.Y) / kCenter));
                default:
                    throw new System.NotImplementedException();
            }            
        }        
        
        public static Point ImageToControl(this PictureBox control, Point pt)
        {
            switch (control.SizeMode)
            {
                case PictureBoxSizeMode.Normal:
                    return pt;
                case PictureBoxSizeMode.Zoom:
                    // Inverse of the Zoom mapping in ControlToImage: in the same example, image
                    // point (10, 10) returns control point (60, 10).
                    float kZoom = Math.Min(
                        (float)control.Width / control.Image.Width,
                        (float)control.Height / control.Image.Height);
                    PointF ofsZoom = new PointF(
                        (control.Width - control.Image.Width * kZoom) / 2,
                        (control.Height - control.Image.Height * kZoom) / 2);
                    return Point.Round(new PointF(
                        pt.X * kZoom + ofsZoom.X,
                        pt.Y * kZoom + ofsZoom.Y));
                case PictureBoxSizeMode.CenterImage:
                    float kCenter = 1;
                    PointF ofsCenter = new PointF(
                        (control.Width - control.Image.Width * kCenter) / 2,
                        (control.Height - control.Image.Height * kCenter) / 2);
                    return Point.Round(new PointF(
                        pt.X * kCenter + ofsCenter.X,
                        pt.Y * kCenter + ofsCenter.Y));
                default:
                    throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Устанавливает курсор ожидания у формы на время выполнения операции
        /// </summary>
        public static void SetWaitCursor(this Form form, Action body)
        {
            // For a hidden form, the cursor is set on the first open form instead.
            if (!form.Visible)
                form = Application.OpenForms[0];
            Cursor prevCursor = form.Cursor;
            form.Cursor = Cursors.WaitCursor;
            // finally restores the earlier cursor even when body throws.
            try
            {
                body();
            }
            finally
            {
                form.Cursor = prevCursor;
            }
        }
    }
}
