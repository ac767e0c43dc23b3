/*
 * Untyped and typed query formatter contracts; contravariant T lets an IFormatter<Base> also
 * accept subjects of derived types.
 */
namespace WeldeRia.MK.Portal.Formatters
{
    public interface IFormatter
    {
        string ToQuery(object subject);
    }

    public interface IFormatter<in T> : IFormatter
    {
        string ToQuery(T subject);
    }
}
