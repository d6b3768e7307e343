/*
 * Gives a type's display text from its DescriptionAttribute, falling back to the type's short
 * name.
 */
namespace FenneRia.Common.Extensions;

public static class TypeExtensions
{
    public static string GetDescription(this Type t)
    {
        var attributes = t.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), inherit: true);
        if (attributes.Length == 0)
        {
            // Name has no namespace and keeps generic arity, so List<int> yields "List`1".
            return t.Name;
        }
        return ((System.ComponentModel.DescriptionAttribute)attributes[0]).Description;
    }
}
