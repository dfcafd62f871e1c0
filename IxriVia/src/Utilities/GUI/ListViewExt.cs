using System.Collections.Generic;
using System.Windows.Forms;

namespace IxriVia.Utilities.GUI
{
    /// <summary>
    /// Extension helpers for single selection in a ListView.
    /// </summary>
    public static class ListViewExt
    {
        /// <summary>
        /// Return the selected item or null
        /// </summary>
        /// <param name="listView">List view</param>
        /// <returns>Selected item</returns>
        public static ListViewItem GetSelectedItem(this ListView listView)
        {
            if (listView.SelectedItems.Count == 0)
                return null;
            return listView.SelectedItems[0];
        }

        public static void SetSelectedItem(this ListView listView, ListViewItem item)
        {
            // Focus is set first, even to null, so a null item clears focus without selecting
            // anything.
            listView.FocusedItem = item;
            if (item != null)
            {
                // Other selected items are cleared first, so the list keeps a single selection.
                listView.SelectedItems.Clear();
                item.Selected = true;
                // Scrolls the list so the newly selected item is visible.
                item.EnsureVisible();
            }
        }

        public static void SetSelectedItem(this ListView listView, int itemIndex)
        {
            // Throws ArgumentOutOfRangeException when itemIndex is outside Items.
            listView.SetSelectedItem(listView.Items[itemIndex]);
        }
    }
}
