// Stand-in for the native image editor that loads the ImageAnalyzerPlugins plug-in; that program
// is not available here. It does the host's part of the plug-in interface and no more: it
// registers the plug-in, keeps image windows in memory, answers the plug-in's commands and calls
// ProcessImage as the host does.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ImageAnalyzerPlugins;
using IxriVia.ImageProcessing.ImageAnalyzerPlugins;

namespace ImageAnalyzerHost
{
    /// <summary>
    /// An image window: a name, a container over the window's own pixel buffer and a selection
    /// </summary>
    public class ImageWindow
    {
        public string Name;
        public IntPtr NameAnsi;
        public ImageContainer Image;
        public Rectangle? Selection;
    }

    public class MenuItem
    {
        public string Menu, Caption, Hint;
        public int Tag;
    }

    public unsafe class Host
    {
        public readonly CSharpWrapper Plugin = new CSharpWrapper();
        public readonly List<MenuItem> MenuItems = new List<MenuItem>();
        public string FileOpenFilter;
        public int FileOpenTag = -1;
        public readonly List<ImageWindow> Windows = new List<ImageWindow>();
        public ImageWindow Active;
        public Action<int> Progress = p => Console.WriteLine("Progress " + p + "%");
        // The plug-in holds a function pointer to this delegate, so it must stay reachable
        readonly AnalyzerCallback _callback;

        public Host()
        {
            _callback = Callback;
            Plugin.RegisterPlugin(Marshal.GetFunctionPointerForDelegate(_callback));
        }

        /// <summary>
        /// Adds a window holding a copy of the container's pixels and makes it the active one
        /// </summary>
        public ImageWindow CreateWindow(string name, ImageContainer image)
        {
            var window = new ImageWindow { Name = name, NameAnsi = Marshal.StringToHGlobalAnsi(name) };
            SetImage(window, image);
            Windows.Add(window);
            Active = window;
            return window;
        }

        static void SetImage(ImageWindow window, ImageContainer image)
        {
            var size = image.BytesPerLine * image.Height;
            var map = Marshal.AllocHGlobal(size);
            var buffer = new byte[size];
            Marshal.Copy(image.Map, buffer, 0, size);
            Marshal.Copy(buffer, 0, map, size);
            if (window.Image.Map != IntPtr.Zero)
                Marshal.FreeHGlobal(window.Image.Map);
            window.Image = new ImageContainer { Width = image.Width, Height = image.Height, BytesPerLine = image.BytesPerLine, PixelFormat = image.PixelFormat, Map = map };
        }

        bool Callback(int command, IntPtr data)
        {
            switch (command)
            {
                case CmdGetType.MakeMenuItem:
                    var m = (CmdMakeMenuItem*)data;
                    MenuItems.Add(new MenuItem { Menu = Marshal.PtrToStringAnsi(m->Menu), Caption = Marshal.PtrToStringAnsi(m->Caption), Hint = Marshal.PtrToStringAnsi(m->Hint), Tag = m->Tag });
                    return true;
                case CmdGetType.SetFileOpenCapability:
                    var f = (CmdSetFileOpenCapability*)data;
                    FileOpenFilter = Marshal.PtrToStringAnsi(f->Filter);
                    FileOpenTag = f->Tag;
                    return true;
                case CmdGetType.GetImageWindow:
                    var g = (CmdGetImageWindow*)data;
                    if (g->WindowNumber < 0 || g->WindowNumber >= Windows.Count)
                        return false;
                    var w = Windows[g->WindowNumber];
                    g->TotalWindowCount = Windows.Count;
                    g->Name = w.NameAnsi;
                    g->Image = w.Image;
                    // The selection bounds are inclusive, a negative SelLeft means none
                    var sel = w.Selection ?? new Rectangle(-1, -1, 0, 0);
                    g->SelLeft = sel.Left;
                    g->SelTop = sel.Top;
                    g->SelRight = sel.Right - 1;
                    g->SelBottom = sel.Bottom - 1;
                    return true;
                case CmdGetType.CreateImageWindow:
                    var c = (CmdCreateImageWindow*)data;
                    CreateWindow(c->Name != IntPtr.Zero ? Marshal.PtrToStringAnsi(c->Name) : "Untitled" + (Windows.Count + 1), c->Image);
                    return true;
                case CmdGetType.ReplaceActiveImage:
                    if (Active == null)
                        return false;
                    SetImage(Active, ((CmdReplaceActiveImage*)data)->Image);
                    return true;
                case CmdGetType.GetImageSettings:
                    var s = (CmdGetImageSettings*)data;
                    s->ImageGamma = 2.2f;
                    s->Size = sizeof(CmdGetImageSettings);
                    return true;
                case CmdGetType.UpdateProgress:
                    Progress(((CmdUpdateProgress*)data)->Progress);
                    return true;
                case CmdGetType.RefreshChildren:
                    // Windows are not drawn, so there is nothing to refresh
                    return true;
                case CmdGetMainWindowHandle.ID:
                    // There is no main window, the plug-in's dialogs are top level windows
                    ((CmdGetMainWindowHandle*)data)->Handle = IntPtr.Zero;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Stands in for the user when there is none (e.g. under xvfb-run): once a dialog of the
        /// plug-in shows, user is run on it, e.g. to set values and press OK.
        /// </summary>
        public static void WhenDialogShows(Action<Form> user)
        {
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Modal);
                if (form == null)
                    return;
                timer.Dispose();
                user(form);
            };
            timer.Start();
        }

        /// <summary>
        /// A click on a menu item: the tag with the active window's container
        /// </summary>
        public int RunMenuItem(int tag)
        {
            var image = Active.Image;
            return Plugin.ProcessImage(tag, &image);
        }

        /// <summary>
        /// The host starts the plug-in itself with a negative tag; Options points at the active
        /// window's Map
        /// </summary>
        public int RunFromWindow(int tag)
        {
            var image = Active.Image;
            image.Options = (void*)image.Map;
            return Plugin.ProcessImage(tag, &image);
        }

        /// <summary>
        /// A file of the plug-in's file open filter: a container holding the file name, with the
        /// tag that came with the filter
        /// </summary>
        public int OpenFile(string fileName)
        {
            var image = new ImageContainer { PixelFormat = ImageContainer.Format.Byte, Map = Marshal.StringToHGlobalAnsi(fileName) };
            try
            {
                return Plugin.ProcessImage(FileOpenTag, &image);
            }
            finally
            {
                Marshal.FreeHGlobal(image.Map);
            }
        }
    }
}
