using ElneFen.SyvonixDAL;

namespace SqlConditionBuilder
{
    /// <summary>
    /// Raised when a condition's values link is clicked. A handler that sets StopPropagation
    /// supplies Values (';' between values) and ValuesDisplay, the text of the link.
    /// </summary>
    public class ValuesClickEvent
    {
        public ValuesClickEvent(IDbField field, string valuesDisplay, string values)
        {
            Field = field;
            ValuesDisplay = valuesDisplay;
            Values = values;
        }

        public IDbField Field { get; private set; }

        public string ValuesDisplay { get; set; }

        public string Values { get; set; }

        public bool StopPropagation { get; set; }
    }
}
