using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using IxriVia.Mathematics.LinearAlgebra;
using IxriVia.Utilities;
using Microsoft.CSharp;

namespace IxriVia.ImageProcessing.Forms
{
    /// <summary>
    /// Dialog for a user defined C# filter script. The script is the body of a method that changes
    /// the image in place; it is compiled at run time and previewed with Run, applied with OK.
    /// </summary>
    public class ScriptOperationGUI : BitmapOperationForm, IBitmapOperationGUI
    {
        /// <summary>
        /// An error of the running script is shown with its stack trace.
        /// </summary>
        public bool ShowStackTrace = true;
        /// <summary>
        /// Images and masks of other windows by name, and the list of open images, for the script.
        /// </summary>
        public Func<string, PlanarBitmap> GetImageCallback;
        public Func<string, BitmapPlane> GetMaskCallback;
        public Func<IEnumerable<PlanarBitmap>> OpenImagesCallback;
        public Action<float> ProgressUpdateCallback;

        private const string ScriptHeader =
            "using System; using System.Collections.Generic; using System.Linq; using IxriVia.Mathematics; using IxriVia.ImageProcessing; using IxriVia.ImageProcessing.Operations;\n" +
            "public static class Script {\n" +
            "public static void Run(PlanarBitmap image, Func<string, PlanarBitmap> getImage, Func<string, BitmapPlane> getMask, Func<IEnumerable<PlanarBitmap>> openImages, Action<float> progress) {\n" +
            "#line 1\n";
        private const string DefaultScript =
            "// image: the image, changed in place (planes of values 0..1, plane[x, y])\r\n" +
            "// getImage(name), getMask(name), openImages(): other images and masks\r\n" +
            "// progress(percent): reports progress\r\n" +
            "foreach (BitmapPlane plane in image.Planes)\r\n" +
            "    for (int y = 0; y < plane.Height; y++)\r\n" +
            "        for (int x = 0; x < plane.Width; x++)\r\n" +
            "            plane[x, y] = 1 - plane[x, y];\r\n";

        /// <summary>
        /// Static, so the script applied last is shown again the next time.
        /// </summary>
        private static string _lastScript = DefaultScript;

        private Action<PlanarBitmap, Func<string, PlanarBitmap>, Func<string, BitmapPlane>, Func<IEnumerable<PlanarBitmap>>, Action<float>> _script;
        private string _scriptText;
        private string _runError;

        protected TextBox _scriptBox;
        protected TextBox _messageBox;
        protected Button _runButton;

        public ScriptOperationGUI()
        {
            _scriptBox = new TextBox();
            _messageBox = new TextBox();
            _runButton = new Button();
            Text = "Script";
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            // The buttons are anchored to the bottom, so they move down with the larger size.
            ClientSize = new Size(600, 420);
            _scriptBox.Bounds = new Rectangle(12, 12, ClientSize.Width - 24, _okButton.Top - 90);
            _scriptBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _scriptBox.Multiline = true;
            _scriptBox.AcceptsReturn = true;
            _scriptBox.AcceptsTab = true;
            _scriptBox.WordWrap = false;
            _scriptBox.ScrollBars = ScrollBars.Both;
            _scriptBox.Font = new Font(FontFamily.GenericMonospace, 9f);
            _scriptBox.Name = "_scriptBox";
            _scriptBox.Text = _lastScript;
            _messageBox.Bounds = new Rectangle(12, _okButton.Top - 72, ClientSize.Width - 24, 60);
            _messageBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _messageBox.Multiline = true;
            _messageBox.ReadOnly = true;
            _messageBox.ScrollBars = ScrollBars.Vertical;
            _messageBox.ForeColor = Color.Red;
            _messageBox.Name = "_messageBox";
            _runButton.Bounds = new Rectangle(_cancelButton.Right + 6, _cancelButton.Top, _cancelButton.Width, _cancelButton.Height);
            _runButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _runButton.Text = "&Run";
            _runButton.Name = "_runButton";
            _runButton.UseVisualStyleBackColor = true;
            _runButton.Click += HandleRunButtonClick;
            Controls.Add(_scriptBox);
            Controls.Add(_messageBox);
            Controls.Add(_runButton);
        }

        public virtual bool Execute(IAnalyzerImageChild imageChild)
        {
            ImageChild = imageChild;
            return ShowDialog() == DialogResult.OK;
        }

        /// <summary>
        /// The script changes the image in place, so every run starts again from the original.
        /// </summary>
        protected override bool InPlaceOperation()
        {
            return true;
        }

        protected override void UpdateImage()
        {
            base.UpdateImage();
            if (_script == null)
                return;
            string error = null;
            try
            {
                _script(DstBitmap, GetImageCallback, GetMaskCallback, OpenImagesCallback, ReportProgress);
            }
            catch (Exception ex)
            {
                // A cancel or restart stops the run as in the other dialogs.
                if (ex is OperationCanceledException)
                    throw;
                // The original is shown again instead of a half filtered image.
                DstBitmap.Assign(SrcBitmap);
                error = ShowStackTrace ? ex.Message + Environment.NewLine + ex.StackTrace : ex.Message;
            }
            _runError = error;
            BeginInvoke(new Action(() => _messageBox.Text = error));
        }

        private void ReportProgress(float progress)
        {
            // Throws when the dialog is canceled or the script is run again, which ends the script.
            ShowProgress(progress);
            if (ProgressUpdateCallback != null)
                BeginInvoke(ProgressUpdateCallback, progress);
        }

        /// <summary>
        /// Compiles the script unless it is unchanged since it last compiled; compile errors are
        /// shown with their line in the script.
        /// </summary>
        private bool CompileScript()
        {
            if (_scriptBox.Text == _scriptText)
                return true;
            var parameters = new CompilerParameters();
            parameters.GenerateInMemory = true;
            parameters.ReferencedAssemblies.Add("System.dll");
            parameters.ReferencedAssemblies.Add("System.Core.dll");
            parameters.ReferencedAssemblies.Add("System.Drawing.dll");
            parameters.ReferencedAssemblies.Add(typeof(MatrixFloat).Assembly.Location);
            parameters.ReferencedAssemblies.Add(typeof(Utils).Assembly.Location);
            parameters.ReferencedAssemblies.Add(typeof(PlanarBitmap).Assembly.Location);
            CompilerResults results;
            SetCursor(Cursors.WaitCursor);
            try
            {
                using (var provider = new CSharpCodeProvider())
                    results = provider.CompileAssemblyFromSource(parameters, ScriptHeader + _scriptBox.Text + "\n}}\n");
            }
            finally
            {
                SetCursor(Cursors.Default);
            }
            var errors = results.Errors.Cast<CompilerError>().Where(e => !e.IsWarning).ToList();
            if (errors.Count > 0)
            {
                var sb = new StringBuilder();
                foreach (var e in errors)
                    sb.AppendLine("Line " + e.Line + ": " + e.ErrorText);
                _messageBox.Text = sb.ToString();
                return false;
            }
            _script = (Action<PlanarBitmap, Func<string, PlanarBitmap>, Func<string, BitmapPlane>, Func<IEnumerable<PlanarBitmap>>, Action<float>>)Delegate.CreateDelegate(
                typeof(Action<PlanarBitmap, Func<string, PlanarBitmap>, Func<string, BitmapPlane>, Func<IEnumerable<PlanarBitmap>>, Action<float>>),
                results.CompiledAssembly.GetType("Script").GetMethod("Run"));
            _scriptText = _scriptBox.Text;
            _messageBox.Text = "";
            return true;
        }

        private void HandleRunButtonClick(object sender, EventArgs e)
        {
            if (CompileScript())
                UpdatePreview();
        }

        /// <summary>
        /// OK applies the script as it stands; a script that does not compile or fails keeps the
        /// dialog open with its error.
        /// </summary>
        protected override void HandleOkButtonClick(object sender, EventArgs e)
        {
            if (_scriptBox.Text != _scriptText)
            {
                if (!CompileScript())
                    return;
                UpdatePreview();
            }
            WaitForThreadDone();
            if (_runError != null)
                return;
            _lastScript = _scriptBox.Text;
            base.HandleOkButtonClick(sender, e);
        }
    }
}
