namespace SqlConditionBuilder
{
    /// <summary>
    /// One entry of a combo: the value it stands for and the text it shows.
    /// </summary>
    public class ComboBoxItem
    {
        public ComboBoxItem(object value, string text)
        {
            Value = value;
            Text = text;
        }

        public object Value { get; private set; }

        public string Text { get; private set; }
    }
}
