/*
 * Pairs a display string with a typed value; ToString returns the text, so list controls show it.
 */
namespace Cytanor.Com.BaseUtil.UI
{
    public class ComboBoxItem<T>
    {
        public string text { get; set; }

        public T value { get; set; }

        public override string ToString() => text;

        public ComboBoxItem(string in_text, T in_value)
        {
            text = in_text;
            value = in_value;
        }
    }
}
