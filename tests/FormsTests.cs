/*
 * Shows real WinForms dialogs modally and drives them the way a user would. Run hooks the form's
 * Shown event and uses BeginInvoke to queue the user's steps, so they run inside the dialog's own
 * message loop while Execute waits on ShowDialog. An exception in those steps closes the dialog
 * and is thrown again once Execute returns. ImageChild holds the bitmap that the dialogs edit, and
 * Find looks controls up by name anywhere in the form. WaitFor pumps messages until a preview
 * change appears.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using IxriVia.ImageProcessing;
using IxriVia.ImageProcessing.Forms;
using Xunit;

namespace IxriVia.Tests
{
    public class FormsTests
    {
        /// <summary>
        /// InvalidateDisplayBitmap does nothing; the tests read ChildBitmap directly.
        /// </summary>
        class ImageChild : IAnalyzerImageChild
        {
            public PlanarBitmap ChildBitmap { get; set; }
            public void InvalidateDisplayBitmap() { }
        }

        /// <summary>
        /// A trackbar dialog whose one parameter is added to every pixel.
        /// </summary>
        class OffsetForm : BitmapOperationTrackbarForm, IBitmapOperationGUI
        {
            /// <summary>
            /// Params[0] gets a range of -1..1 and a start value of 0 before the dialog opens; the
            /// method returns true only when the dialog closes with OK.
            /// </summary>
            public bool Execute(IAnalyzerImageChild imageChild)
            {
                Params[0].Format = "0.00";
                Params[0].Min = -1;
                Params[0].Max = 1;
                Params[0].Value = 0;
                ImageChild = imageChild;
                return ShowDialog() == DialogResult.OK;
            }
            protected override bool InPlaceOperation() { return true; }
            protected override void UpdateImage()
            {
                base.UpdateImage();
                // This runs after base.UpdateImage and adds the trackbar value to every pixel of
                // plane 0; for example, 0.25 + 0.5 = 0.75 in the OK test.
                DstBitmap[0].ProcessElementWise(v => v + Params[0].Value);
            }
        }

        static ImageChild Child(int width, int height, float value)
        {
            var bitmap = new PlanarBitmap(1, 1f);
            bitmap[0].New(width, height);
            // The lambda ignores v, so every pixel becomes value.
            bitmap[0].ProcessElementWise(v => value);
            return new ImageChild { ChildBitmap = bitmap };
        }

        /// <summary>
        /// Runs the dialog as the host does, with the user's steps done once it is shown; an
        /// exception in those steps closes the dialog and fails the test.
        /// </summary>
        static bool Run(IBitmapOperationGUI gui, IAnalyzerImageChild child, Action<Form> user)
        {
            var form = (Form)gui;
            Exception error = null;
            // BeginInvoke defers the user's steps until the Shown handler has returned and the
            // dialog is pumping messages.
            form.Shown += (s, e) => form.BeginInvoke(new Action(() =>
            {
                try { user(form); }
                catch (Exception ex) { error = ex; form.Close(); }
            }));
            bool ok;
            using (form)
                ok = gui.Execute(child);
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
            return ok;
        }

        static T Find<T>(Form form, string name) where T : Control
        {
            // Searching all children includes nested containers; Single throws unless exactly one
            // control has that name.
            return (T)form.Controls.Find(name, true).Single();
        }

        static void WaitFor(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            // DoEvents lets the dialog do its pending work while this waits. After 20 seconds the
            // loop stops without failing, and the caller's asserts then fail.
            while (!done() && watch.ElapsedMilliseconds < 20000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void TrackbarFormAppliesChangedParameterOnOk()
        {
            var child = Child(3, 2, 0.25f);
            var form = new OffsetForm();
            Assert.True(Run(form, child, f =>
            {
                form.Params[0].Value = 0.5f;
                Find<Button>(f, "_okButton").PerformClick();
            }));
            // 0.25 plus the offset of 0.5 gives 0.75.
            Assert.Equal(0.75f, child.ChildBitmap[0][2, 1], 4);
        }

        [Fact]
        public void TrackbarFormCancelRestoresOriginal()
        {
            var child = Child(3, 2, 0.25f);
            var form = new OffsetForm();
            float preview = 0;
            Assert.False(Run(form, child, f =>
            {
                form.Params[0].Value = -0.25f;
                // The preview counts as done once pixel (0, 0) has left its start value of 0.25;
                // with the offset of -0.25 it should read 0.
                WaitFor(() => child.ChildBitmap[0][0, 0] != 0.25f);
                preview = child.ChildBitmap[0][0, 0];
                Find<Button>(f, "_cancelButton").PerformClick();
            }));
            Assert.Equal(0f, preview, 4);
            // After Cancel, the child must hold the original 0.25 again.
            Assert.Equal(0.25f, child.ChildBitmap[0][0, 0]);
        }

        [Fact]
        public void ResizeDialogResizesToTypedSize()
        {
            var child = Child(4, 2, 0.5f);
            Assert.True(Run(new BitmapResizeGUI(), child, f =>
            {
                var method = Find<ComboBox>(f, "_methodBox");
                // FindStringExact returns the index of the item named exactly "Bilinear".
                method.SelectedIndex = method.FindStringExact("Bilinear");
                Find<TextBox>(f, "_widthPixelsBox").Text = "6";
                Find<Button>(f, "_okButton").PerformClick();
            }));
            Assert.Equal(6, child.ChildBitmap.Width);
            // Only the width was typed; the 4 x 2 image becomes 6 x 3, and its corner pixel (5, 2)
            // keeps the flat 0.5.
            Assert.Equal(3, child.ChildBitmap.Height);
            Assert.Equal(0.5f, child.ChildBitmap[0][5, 2], 3);
        }

        [Fact]
        public void ResizeDialogStaysOpenOnNonNumericSize()
        {
            var child = Child(4, 2, 0.5f);
            bool open = false;
            Assert.False(Run(new BitmapResizeGUI(), child, f =>
            {
                Find<TextBox>(f, "_widthPixelsBox").Text = "abc";
                Find<Button>(f, "_okButton").PerformClick();
                // A DialogResult still at None after OK shows the dialog refused to close; Cancel
                // then ends it, so Run returns false.
                open = f.DialogResult == DialogResult.None;
                Find<Button>(f, "_cancelButton").PerformClick();
            }));
            Assert.True(open);
            Assert.Equal(4, child.ChildBitmap.Width);
        }

        [Fact]
        public void ScriptDialogCompilesAndAppliesScript()
        {
            var child = Child(3, 2, 0.25f);
            child.ChildBitmap[0][1, 1] = 1f;
            Assert.True(Run(new ScriptOperationGUI(), child, f =>
            {
                Find<TextBox>(f, "_scriptBox").Text =
                    "foreach (BitmapPlane plane in image.Planes) plane.ProcessElementWise(v => 1 - v);";
                Find<Button>(f, "_okButton").PerformClick();
            }));
            Assert.Equal(0.75f, child.ChildBitmap[0][0, 0], 4);
            // The script maps each pixel v to 1 - v, so 0.25 becomes 0.75 and 1 becomes 0.
            Assert.Equal(0f, child.ChildBitmap[0][1, 1], 4);
        }

        [Fact]
        public void ScriptDialogShowsSyntaxErrorAndKeepsImage()
        {
            var child = Child(3, 2, 0.25f);
            string message = null;
            float pixel = 0;
            Assert.False(Run(new ScriptOperationGUI(), child, f =>
            {
                // The statement is incomplete, so compiling it fails.
                Find<TextBox>(f, "_scriptBox").Text = "image[0][0, 0] = 1 +;";
                Find<Button>(f, "_okButton").PerformClick();
                message = Find<TextBox>(f, "_messageBox").Text;
                pixel = child.ChildBitmap[0][0, 0];
                Find<Button>(f, "_cancelButton").PerformClick();
            }));
            Assert.StartsWith("Line 1:", message);
            Assert.Equal(0.25f, pixel);
            // The pixel must still be 0.25 both while the error is shown and after Cancel.
            Assert.Equal(0.25f, child.ChildBitmap[0][0, 0]);
        }
    }
}
