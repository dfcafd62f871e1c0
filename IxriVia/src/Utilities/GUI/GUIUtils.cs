/*
 * Windows Forms helpers that strip a hot-key marker from a caption and keep a form inside the area
 * covered by the screens.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace IxriVia.Utilities.GUI
{
    public static class GUIUtils
    {
        /// <summary>
        /// Удаляет из текста признак горячей клавиши ('&')
        /// </summary>
        /// <param name="text">Текст с горячей клавишей</param>
        /// <returns>Текст без горячей клавиши</returns>
        public static string StripHotKey(string text)
        {
            // Only the first '&' is looked at: "&File" becomes "File", while "A&&B" is left
            // unchanged because "&&" stands for a literal ampersand.
            int index = text.IndexOf('&');
            // A trailing '&' is removed as well.
            if ((index >= 0) && ((index == text.Length - 1) || (text[index + 1] != '&')))
                text = text.Remove(index, 1);
            return text;
        }

        public static void EnsureWindowOnScreen(this Form form, Point newLocation)
        {
            Rectangle allScreens = new Rectangle(
                int.MaxValue, int.MaxValue, int.MinValue, int.MinValue);

            foreach (Screen screen in Screen.AllScreens)
                allScreens = Rectangle.Union(allScreens, screen.Bounds);

            // The far edge is clamped before the near edge, so a form larger than the screens'
            // bounding rectangle ends up aligned to its left or top.
            if (newLocation.X + form.Width > allScreens.Right)
                newLocation.X = allScreens.Right - form.Width;

            if (newLocation.X < allScreens.Left)
                newLocation.X = allScreens.Left;

            if (newLocation.Y + form.Height > allScreens.Bottom)
                newLocation.Y = allScreens.Bottom - form.Height;

            if (newLocation.Y < allScreens.Top)
                newLocation.Y = allScreens.Top;

            form.Location = newLocation;
        }

        public delegate void Method();
    }
}
