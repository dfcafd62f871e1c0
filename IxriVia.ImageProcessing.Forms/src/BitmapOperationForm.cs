/*
 * Base dialog that previews an image operation on the image child's bitmap while the user adjusts
 * settings. Showing the form starts a 200 ms debounce timer, and its tick runs UpdateImage either
 * on the UI thread or on a worker thread. A change made while a worker runs sets
 * _updateWhenThreadDone: ShowProgress then throws to cut the pass short, and the finishing worker
 * starts a new one. SrcBitmap keeps an untouched copy of the bitmap for the Original button and
 * for undoing on Cancel. Worker results reach the UI through BeginInvoke to ImageUpdated.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime;
using System.Windows.Forms;

using IxriVia.Utilities;
using IxriVia.Utilities.GUI;

namespace IxriVia.ImageProcessing.Forms
{
  public class BitmapOperationForm : Form
  {
    /// <summary>
    /// Timing is on by default only when a debugger is attached; the elapsed milliseconds then
    /// replace the progress text in the title.
    /// </summary>
    public static bool DefaultMeasureUpdateTime = Debugger.IsAttached;
    protected bool UpdateImageInThread = true;
    protected bool MeasureUpdateTime = DefaultMeasureUpdateTime;
    protected bool _updateWhenThreadDone;
    bool _canceled;
    PlanarBitmap _backgroundDstBitmap;
    long _updateElapsedTime;
    Stopwatch _updateStopwatch;
    System.Threading.Thread _updateThread;
    /// <summary>
    /// Static, so every operation form opens where the last one closed; int.MinValue in X means no
    /// location has been saved yet.
    /// </summary>
    protected static Point _defaultLocation = new Point(int.MinValue,int.MinValue);
    /// <summary>
    /// True when the dialog is canceled or another pass is queued, so a running pass can stop early
    /// at its next ShowProgress call.
    /// </summary>
    protected bool BreakOperation
    {
      get
      {
        return _canceled || _updateWhenThreadDone;
      }
    }
    #region Public members
    public static Action<float> ProgressCallback;
    public BitmapOperationForm()
    {
      InitializeComponent();
    }
    void HandleBitmapOperationFormLoad(object sender,EventArgs e)
    {
      if(_defaultLocation.X != int.MinValue)
      {
        GUIUtils.EnsureWindowOnScreen(this,_defaultLocation);
      }
    }
    void HandleBitmapOperationFormShown(object sender,EventArgs e)
    {
      if(ImageChild != null)
      {
        // SrcBitmap stays null until the first pass copies DstBitmap, so the copy holds the image
        // as it was before any change.
        SrcBitmap = null;
        DstBitmap = ImageChild.ChildBitmap;
        StartUpdateTimer();
      }
    }
    void HandleBitmapOperationFormClosed(object sender,FormClosedEventArgs e)
    {
      _defaultLocation = Location;
      // On Cancel the timer is stopped and the worker drained before restoring, so no pass can
      // write into DstBitmap afterwards.
      if(DialogResult == DialogResult.Cancel)
      {
        _canceled = true;
        _updateTimer.Enabled = false;
        WaitForThreadDone();
        if(SrcBitmap != null)
        {
          // SrcBitmap is the copy taken before the first pass, so handing it to DstBitmap undoes
          // the preview.
          DstBitmap.TakeOver(SrcBitmap);
          ImageChild.InvalidateDisplayBitmap();
        }
        SetCursor(Cursors.Default);
      }
      // Asks the runtime to compact the large object heap once, at its next full blocking
      // collection.
      GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
    }

    /// <summary>
    /// Sets the cursor on this form, on the first open form and as the current cursor, so the busy
    /// state shows wherever the pointer is.
    /// </summary>
    protected void SetCursor(Cursor cursor)
    {
      Cursor = cursor;
      if(Application.OpenForms.Count > 0)
      {
        Application.OpenForms[0].Cursor = cursor;
      }
      Cursor.Current = cursor;
    }
    #endregion Public members
    protected PlanarBitmap SrcBitmap;
    protected PlanarBitmap DstBitmap;
    protected bool AllowBackgroundBitmapUpdates;
    public IAnalyzerImageChild ImageChild;
    protected virtual bool InPlaceOperation()
    {
      return false;
    }

    protected virtual void UpdateImage()
    {
      if(SrcBitmap == null)
      {
        SrcBitmap = new PlanarBitmap(DstBitmap);        // working bitmap
        return;
      }
      // In-place operations first reset DstBitmap from the copy, so each pass starts from the
      // original image and not from the previous result.
      if(InPlaceOperation())
      {
        DstBitmap.Assign(SrcBitmap);
      }
    }
    protected virtual void UpdateDone()
    {
    }
    protected bool UpdateInProgress
    {
      get
      {
        return _updateThread != null;
      }
    }
    #region update operation thread
    void StartUpdateImageThread()
    {
      if(SrcBitmap == null)
      {
        SrcBitmap = new PlanarBitmap(DstBitmap);        // working bitmap
      }
      // Unless background updates are allowed, the worker writes into a separate bitmap: after the
      // swap DstBitmap is that bitmap, and the image child's bitmap waits in _backgroundDstBitmap
      // until the pass ends.
      if(!AllowBackgroundBitmapUpdates)
      {
        if(_backgroundDstBitmap == null)
        {
          _backgroundDstBitmap = new PlanarBitmap(BitmapGammaLookup.DefaultMonitorGamma); // for filtered bitmap
        }
        Utils.Swap(ref _backgroundDstBitmap,ref DstBitmap);
      }
      _updateThread = new System.Threading.Thread(UpdateImageThread);
      _updateThread.IsBackground = true;
      _updateThread.Name = Name;
      _updateThread.Start();
    }
    // throws exception if update is canceled or restarted
    protected void ShowProgress(float progress)
    {
      if(BreakOperation)
      {
        throw new OperationCanceledException();
      }
      // The title is updated on the UI thread; with title "Blur" and progress 42.7 it becomes
      // "Blur (43%)", and the next call strips " (43%)" before appending again.
      BeginInvoke(new Action(() =>
        {
          if(ProgressCallback != null)
          {
            ProgressCallback(progress);
          }
          else
          {
            string title = Text;
            int posProg = title.IndexOf("(");
            if(posProg >= 0)
            {
              title = title.Remove(posProg - 1);
            }
            Text = title + " (" + progress.ToString("0") + "%)";
          }
        }));
    }

    protected void UpdateImageThread()
    {
      if(MeasureUpdateTime)
      {
        _updateStopwatch = new Stopwatch();
        _updateStopwatch.Start();
      }
      Exception updateException = null;
      // Exceptions are caught here, not on the worker, so ImageUpdated can report them on the UI
      // thread.
      try
      {
        UpdateImage();
        UpdateDone();
      }
      catch(Exception ex)
      {
        updateException = ex;
      }

      if(MeasureUpdateTime)
      {
        _updateStopwatch.Stop();
        _updateElapsedTime = _updateStopwatch.ElapsedMilliseconds;
      }

      if(!AllowBackgroundBitmapUpdates)
      {
        // Only a pass that succeeded moves its pixels into the image child's bitmap; the
        // references are swapped back in every case so DstBitmap again names that bitmap.
        lock(_backgroundDstBitmap)
        {
          if(updateException == null)
          {
            PlanarBitmap.SwapContents(_backgroundDstBitmap,DstBitmap);
          }
          Utils.Swap(ref _backgroundDstBitmap,ref DstBitmap);
        }
      }
      // A queued change starts the next pass right away, reusing the slot, so _updateThread never
      // becomes null between the two passes.
      if(_updateWhenThreadDone && !_canceled)
      {
        BeginInvoke(new Action(() =>
          {
            ImageUpdated(false,updateException);
          }));
        _updateWhenThreadDone = false;
        StartUpdateImageThread();
      }
      else
      {
        // Cleared before posting, so a change arriving after this point restarts the timer instead
        // of setting the flag.
        _updateThread = null;
        BeginInvoke(new Action(() =>
          {
            ImageUpdated(true,updateException);
          }));
      }
      GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
    }
    void ImageUpdated(bool done,Exception ex)
    {
      int pos = Text.IndexOf("(");
      if(pos >= 0)
      {
        Text = Text.Remove(pos - 1);
      }
      // After success the title shows the pass time, for example "Blur (85 ms)".
      if(MeasureUpdateTime && ex == null)
      {
        Text += " (" + _updateElapsedTime + " ms)";
      }
      ImageChild.InvalidateDisplayBitmap();
      if(done)
      {
        SetCursor(Cursors.Default);
      }
      // Cancellations from ShowProgress are silent; any other failure is rethrown on the UI
      // thread, wrapping the original as the inner exception.
      if(ex != null && (!(ex is OperationCanceledException)) && (!(ex.InnerException is OperationCanceledException)))
      {
        throw new Exception(ex.Message,ex);
      }
    }
    protected void WaitForThreadDone()
    {
      // Loop because a finishing thread may have replaced itself with a chained one. The field is
      // read once per pass, since the worker may clear it at any time.
      System.Threading.Thread thread;
      while((thread = _updateThread) != null)
      {
        thread.Join();
      }
      SetCursor(Cursors.Default);
    }
    #endregion update operation thread
    protected virtual void HandleOkButtonClick(object sender,EventArgs e)
    {
      // A pending timer is fired at once so the last change is applied before the dialog returns
      // OK.
      if(_updateTimer.Enabled)
      {
        SetCursor(Cursors.WaitCursor);
        HandleUpdateTimerTick(null,null);
      }
      else if(_updateThread != null)
      {
        SetCursor(Cursors.WaitCursor);
      }
      WaitForThreadDone();
      DialogResult = DialogResult.OK;
    }
    protected virtual void HandleOriginalButtonMouseDown(object sender,MouseEventArgs e)
    {
      // While the button is held, the worker is drained and DstBitmap is shown as the untouched
      // copy; releasing it schedules a new pass.
      if(e.Button == MouseButtons.Left && SrcBitmap != null)
      {
        WaitForThreadDone();
        DstBitmap.Assign(SrcBitmap);
        ImageChild.InvalidateDisplayBitmap();
      }
    }
    protected void HandleOriginalButtonMouseUp(object sender,MouseEventArgs e)
    {
      if(e.Button == MouseButtons.Left && SrcBitmap != null)
      {
        StartUpdateTimer();
      }
    }
    protected virtual void HandleOriginalButtonKeyDown(object sender,KeyEventArgs e)
    {
      if(e.KeyCode == Keys.Space && SrcBitmap != null)
      {
        WaitForThreadDone();
        DstBitmap.Assign(SrcBitmap);
        ImageChild.InvalidateDisplayBitmap();
      }
    }
    void HandleOriginalButtonKeyUp(object sender,KeyEventArgs e)
    {
      if(e.KeyCode == Keys.Space && SrcBitmap != null)
      {
        StartUpdateTimer();
      }
    }

    #region update timer
    protected void StartUpdateTimer()
    {
      if(DstBitmap != null)
      {
        // With a worker running, only the flag is set and the worker chains the next pass itself.
        if(_updateThread == null)
        {
          if(_updateTimer.Interval < int.MaxValue)
          {
            SetCursor(Cursors.AppStarting);
          }
          // Stop then Start resets the countdown, so changes less than 200 ms apart lead to a
          // single pass.
          _updateTimer.Stop();
          _updateTimer.Start();
        }
        else
        {
          _updateWhenThreadDone = true;
        }
      }
    }
    protected void StartUpdateTimer(object sender,EventArgs e)
    {
      StartUpdateTimer();
    }

    void HandleUpdateTimerTick(object sender,EventArgs e)
    {
      _updateTimer.Stop();
      if(_updateThread == null)
      {
        if(UpdateImageInThread)
        {
          StartUpdateImageThread();
        }
        else
        {
          // The synchronous path runs on the UI thread, so the cursor is restored even if the
          // operation throws.
          try
          {
            UpdateImage();
            UpdateDone();

            ImageChild.InvalidateDisplayBitmap();
          }
          finally
          {
            SetCursor(Cursors.Default);
          }
        }
      }
      else
      {
        _updateWhenThreadDone = true;
      }
    }
    /// <summary>
    /// Runs a pass at once without waiting for the timer; if a worker is running it only queues
    /// another pass.
    /// </summary>
    protected void UpdatePreview()
    {
      HandleUpdateTimerTick(null,null);
    }
    #endregion update timer
    protected override void Dispose(bool disposing)
    {
      if(disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    #region GUI Layout
    private IContainer components;
    protected Timer _updateTimer;
    protected Button _cancelButton;
    protected Button _originalButton;
    protected Button _okButton;
    void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BitmapOperationForm));
      this._cancelButton = new System.Windows.Forms.Button();
      this._updateTimer = new System.Windows.Forms.Timer(this.components);
      this._okButton = new System.Windows.Forms.Button();
      this._originalButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // _cancelButton
      // 
      this._cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom
            | System.Windows.Forms.AnchorStyles.Left)));
      this._cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this._cancelButton.Location = new System.Drawing.Point(93, 119);
      this._cancelButton.Name = "_cancelButton";
      this._cancelButton.Size = new System.Drawing.Size(75, 23);
      this._cancelButton.TabIndex = 101;
      this._cancelButton.Text = "Cancel";
      this._cancelButton.UseVisualStyleBackColor = true;
      // 
      // _okButton
      // 
      this._okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom
            | System.Windows.Forms.AnchorStyles.Left)));
      this._okButton.Location = new System.Drawing.Point(12, 119);
      this._okButton.Name = "_okButton";
      this._okButton.Size = new System.Drawing.Size(75, 23);
      this._okButton.TabIndex = 100;
      this._okButton.Text = "OK";
      this._okButton.UseVisualStyleBackColor = true;
      this._okButton.Click += new System.EventHandler(this.HandleOkButtonClick);
      // 
      // _updateTimer
      // 
      this._updateTimer.Interval = 200;
      this._updateTimer.Tick += new System.EventHandler(this.HandleUpdateTimerTick);
      // 
      // _originalButton
      // 
      this._originalButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom
            | System.Windows.Forms.AnchorStyles.Right)));
      this._originalButton.Location = new System.Drawing.Point(359, 119);
      this._originalButton.Name = "_originalButton";
      this._originalButton.Size = new System.Drawing.Size(75, 23);
      this._originalButton.TabIndex = 102;
      this._originalButton.Text = "&Original";
      this._originalButton.UseVisualStyleBackColor = true;
      this._originalButton.KeyDown += new System.Windows.Forms.KeyEventHandler(this.HandleOriginalButtonKeyDown);
      this._originalButton.KeyUp += new System.Windows.Forms.KeyEventHandler(this.HandleOriginalButtonKeyUp);
      this._originalButton.MouseDown += new System.Windows.Forms.MouseEventHandler(this.HandleOriginalButtonMouseDown);
      this._originalButton.MouseUp += new System.Windows.Forms.MouseEventHandler(this.HandleOriginalButtonMouseUp);
      // 
      // BitmapOperationForm
      // 
      this.AcceptButton = this._okButton;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F,13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this._cancelButton;
      this.ClientSize = new System.Drawing.Size(446,154);
      this.Controls.Add(this._originalButton);
      this.Controls.Add(this._okButton);
      this.Controls.Add(this._cancelButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "BitmapOperationForm";
      this.Opacity = 0.9;
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "BitmapOperationForm";
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.HandleBitmapOperationFormClosed);
      this.Load += new System.EventHandler(this.HandleBitmapOperationFormLoad);
      this.Shown += new System.EventHandler(this.HandleBitmapOperationFormShown);
      this.ResumeLayout(false);
    }
    #endregion GUI Layout
  }
}
