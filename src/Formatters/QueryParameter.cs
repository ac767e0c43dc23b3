namespace WeldeRia.MK.Portal.Formatters
{
    /// <summary>
    /// One name=value pair of a query string, written by QueryParameterFormatter.
    /// </summary>
    public class QueryParameter : IUrlFormattable
    {
        public QueryParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }
}
