/*
 * Attaches to the MDI client window of a parent form and hides both of its scroll bars whenever
 * its non-client area is recalculated. Setting ParentForm hooks the form at once if its handle
 * exists, or else waits for HandleCreated. InitializeMdiClient then finds the form's MdiClient
 * control and assigns its handle to this NativeWindow, so WndProc receives that window's messages.
 * When the MdiClient's handle is destroyed, the window is released.
 */
using System;
using System.Windows.Forms;
using IxriVia.Win32;

namespace IxriVia.Utilities.GUI
{
    /// <summary>
    /// Скрывает полосы прокрутки, при любом изменении размещения дочерних форм
    /// </summary>
    public class MdiClientController: NativeWindow
    {
        private Form parentForm;
        private MdiClient mdiClient;

        public MdiClientController(Form parentForm)
        {
            ParentForm = parentForm;
        }
        
        public Form ParentForm
        {
            get { return parentForm; }
            set
            {
                if (parentForm != null)
                {
                    // Unhooks the previous form so its handle creation no longer triggers
                    // initialization.
                    parentForm.HandleCreated -= ParentFormHandleCreated;
                }
                
                parentForm = value;
                
                if (parentForm == null)
                {
                    return;
                }
 
                if (parentForm.IsHandleCreated)
                {
                    InitializeMdiClient();
                }
                else
                {
                    parentForm.HandleCreated += ParentFormHandleCreated;
                }
            }
        }

        private void ParentFormHandleCreated(object sender, EventArgs e)
        {
            // The handler removes itself, so initialization runs once per assignment of
            // ParentForm.
            parentForm.HandleCreated -= ParentFormHandleCreated;
            InitializeMdiClient();
        }

        private void InitializeMdiClient()
        {
            if (mdiClient != null)
            {
                //existing mdiClient
                mdiClient.HandleDestroyed -= MdiClientHandleDestroyed;
            }

            if (parentForm == null)
            {
                return;
            }
            
            for (int i = 0; i < parentForm.Controls.Count; i++)
            {
                mdiClient = parentForm.Controls[i] as MdiClient;
                if (mdiClient != null)
                {
                    // A NativeWindow holds one handle at a time, so any earlier handle is released
                    // before the new one is assigned.
                    ReleaseHandle();
                    AssignHandle(mdiClient.Handle);
                    mdiClient.HandleDestroyed += MdiClientHandleDestroyed;
                    break;
                }
            }
        }

        private void MdiClientHandleDestroyed(object sender, EventArgs e)
        {
            if (mdiClient != null)
            {
                //existing mdiClient
                mdiClient.HandleDestroyed -= MdiClientHandleDestroyed;
                mdiClient = null;
            }
            ReleaseHandle();
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case Win32API.WM_NCCALCSIZE:
                    {
                        //for removing flash of scrollbars when child forms 
                        //are arranged in MdiLayout.Cascade or MdiLayout.TileHorizontal
                        Win32API.ShowScrollBar(m.HWnd, Win32API.SB_BOTH, 0);
                    }
                    break;
            }

            // Every message, including WM_NCCALCSIZE, still reaches the default processing after
            // the scroll bars are hidden.
            base.WndProc(ref m);
        }
    }
}
