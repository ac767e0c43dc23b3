namespace WeldeRia.MK.Portal.Formatters
{
    /// <summary>
    /// A value that can go into a request URL. FormattersCollection finds the formatter for it by
    /// its type.
    /// </summary>
    public interface IUrlFormattable
    {
    }
}
