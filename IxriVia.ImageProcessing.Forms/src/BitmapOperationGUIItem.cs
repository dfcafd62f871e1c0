/*
 * Describes image-operation dialogs for building menus, keeping each dialog type with its menu
 * text, hint, shortcut key and group in one process-wide list. The shortcut Add fills in the item,
 * setting Group to 0 and Tag to the item's position in the list. A menu entry keeps a reference to
 * its item through ToolStripOperationMenuItem.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IxriVia.Utilities;

namespace IxriVia.ImageProcessing.Forms
{
  public class BitmapOperationGUIItem
  {
    public Type BitmapOperationGUIType;
    public String MenuItemText;
    public string Hint;
    public Keys ShortcutKey;
    public int Group;
    public int Tag; // this tag is used to identify the index of the elements in the list
  }

  public class ToolStripOperationMenuItem : ToolStripMenuItem
  {
    public BitmapOperationGUIItem OperationReference;
  }

  public class BitmapOperationGUIItemList :List<BitmapOperationGUIItem>
  {
    /// <summary>
    /// Created lazily on the first GetInstance call and shared afterwards.
    /// </summary>
    static BitmapOperationGUIItemList globalInstance;
    public static BitmapOperationGUIItemList GetInstance()
    {
      if(globalInstance == null)
      {
        globalInstance = new BitmapOperationGUIItemList();
      }
      return globalInstance;
    }
    public void Add(Type bitmapOperationGUIType,String menuItemText,Keys shortcutKey = Keys.None,string hint = null)
    {
      var bitmapOperationGUIItem = new BitmapOperationGUIItem();
      bitmapOperationGUIItem.BitmapOperationGUIType = bitmapOperationGUIType;
      bitmapOperationGUIItem.MenuItemText = menuItemText;
      bitmapOperationGUIItem.Hint = hint;
      bitmapOperationGUIItem.ShortcutKey = shortcutKey;
      bitmapOperationGUIItem.Group = 0;
      // Count before the item is added is its index, so items added in turn get Tag 0, 1, 2.
      bitmapOperationGUIItem.Tag = Count;
      base.Add(bitmapOperationGUIItem);
    }
  }
}
