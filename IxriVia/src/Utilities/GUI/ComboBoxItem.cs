/*
 * Pairs a display caption with a value; ToString returns the caption, which is the text a list
 * control shows for the item.
 */
namespace IxriVia.Utilities.GUI
{
    public class ComboBoxItem<T>
    {
        public string Caption;
        public T Value;

        public override string ToString()
        {            
            return Caption;
        }

        public ComboBoxItem(string caption, T value)
        {
            Caption = caption;
            Value = value;
        }
    }
}
