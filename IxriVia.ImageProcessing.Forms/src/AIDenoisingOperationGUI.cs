/*
 * Runs an external denoising operation on an image from a dialog, with a strength trackbar and,
 * unless exactly one network is available, a combo box for picking the network. Execute sets up
 * the controls, wires progress reporting and blocks in ShowDialog. Each UpdateImage pushes the
 * current bitmaps, weight and network into the single shared operation and applies it. Progress
 * reports and the end of each apply both rewrite the window title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IxriVia.ImageProcessing.Forms.Operations;
using IxriVia.ImageProcessing.Operations;

namespace IxriVia.ImageProcessing.Forms;

public class AIDenoisingOperationGUI : BitmapOperationTrackbarForm, IBitmapOperationGUI
{
    public const string Title = "AI Denoising";

    private readonly ExternalAIDenoisingOperation _operation = new ExternalAIDenoisingOperation();

    private PlanarBitmap _denoisedImage;
    private Dictionary<string, PlanarBitmap> _denoisedImages;
    private System.Windows.Forms.ComboBox _networksCombo;
    private string _networkName;

    protected override int ParamCount() => 1;

    public static bool IsAvailable => ExternalAIDenoisingOperation.GetAvailableNetworks().Any();

    public bool Execute(IAnalyzerImageChild imageChild)
    {
        Text = Title;
        Params[0].Label.Text = "Strength:";
        Params[0].TrackBarMax = 100;
        Params[0].TrackBarStep = 25;
        Params[0].Value = 100;

        string[] networks = ExternalAIDenoisingOperation.GetAvailableNetworks().ToArray();
        if (networks.Length == 1)
            _networkName = networks[0];
        else
        {
            _denoisedImages = new Dictionary<string, PlanarBitmap>();

            _networksCombo = AddComboBox("Network:", null);
            _networksCombo.SelectedIndexChanged += (s, e) =>
            {
                _networkName = (string)_networksCombo.SelectedItem;
                // TryGetValue sets _denoisedImage to null when the chosen network has no entry.
                _denoisedImages.TryGetValue(_networkName, out _denoisedImage);
            };
            _networksCombo.Items.AddRange(networks);
            // The handler is already subscribed, so setting the index fires it and sets
            // _networkName before the first update.
            _networksCombo.SelectedIndex = 0;
        }
            
        _updateTimer.Interval = 1;
        ImageChild = imageChild;
        _operation.ProgressCallback = HandleProgressUpdate;
        return ShowDialog() == System.Windows.Forms.DialogResult.OK;
    }

    protected override void UpdateImage()
    {
        try
        {
            base.UpdateImage();
            _operation.SrcBitmap = SrcBitmap;
            _operation.DstBitmap = DstBitmap;
            // The 0–100 trackbar becomes a 0–1 weight, so 75 gives 0.75.
            _operation.Weight = Params[0].Value / 100f;
            _operation.NetworkName = _networkName;
            _operation.Apply();
        }
        finally
        {
            // Runs even when Apply throws, so the title always returns to the plain title.
            SetStatus(null);
        }
    }

    private void HandleProgressUpdate(float progress)
    {
        // A progress of exactly 0 is shown as the network-loading phase, and any other value is
        // shown as a percentage.
        if (progress == 0)
            SetStatus($"Loading network {_networkName}");
        else
            SetStatus($"{progress}% done");

        ShowProgress(progress);
    } 

    private void SetStatus(string status)
    {
        // Marshals the title change onto the UI thread, since progress may be reported from
        // another thread; BeginInvoke, since the UI thread may be waiting for that thread.
        BeginInvoke((Action)(() =>
        {
            if (string.IsNullOrEmpty(status))
                Text = Title;
            else
                Text = Title + " - " + status;
        }));
    }
}
