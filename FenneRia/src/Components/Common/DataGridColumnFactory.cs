using System.Collections.Concurrent;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.Json.Serialization;
using FenneRia.Helpers;

namespace FenneRia.Components.Common;

/// <summary>
/// Builds <see cref="GridColumn{TItem}"/>s from a record's properties, reusing its
/// <see cref="DisplayAttribute"/>/<see cref="BrowsableAttribute"/>/<see cref="JsonIgnoreAttribute"/>
/// annotations so the shared grid stays schema-free.
/// </summary>
/// <remarks>
/// <para>
/// The build is done once per record shape (<c>typeof(TItem)</c>) and cached in a static
/// <see cref="ConcurrentDictionary{Type,Object}"/> populated by a factory delegate — every
/// subsequent render returns the cached list directly, so there is no reflection on the render
/// path.
/// </para>
/// <para>
/// The property travels <i>with</i> its compiled accessor from the moment it is enumerated, so a
/// column can never be paired with the wrong value.
/// </para>
/// </remarks>
public static class DataGridColumnFactory
{
    /// <summary>
    /// Holds one IReadOnlyList&lt;GridColumn&lt;TItem&gt;&gt; per record type, boxed as object
    /// because a static field cannot be generic over TItem; the cast in Build always matches
    /// because the key is typeof(TItem).
    /// </summary>
    private static readonly ConcurrentDictionary<Type, object> _cache = new();

    /// <summary>
    /// GetOrAdd may run the factory more than once under a race, but only one list is stored, and
    /// every build of the same type yields equal columns.
    /// </summary>
    public static IReadOnlyList<GridColumn<TItem>> Build<TItem>() =>
        (IReadOnlyList<GridColumn<TItem>>)_cache.GetOrAdd(typeof(TItem), _ => BuildCore<TItem>());

    private static IReadOnlyList<GridColumn<TItem>> BuildCore<TItem>()
    {
        // Indexers are excluded because a compiled property accessor cannot supply index
        // arguments. Write-only properties are excluded because there is nothing to read.
        var properties = typeof(TItem)
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
            .Where(IsRenderable)
            // [Display(Order)] first, then MetadataToken as a total-order tie-break.
            .OrderBy(p => p.GetCustomAttribute<DisplayAttribute>()?.GetOrder() ?? int.MaxValue)
            .ThenBy(p => p.MetadataToken)
            .ToList();

        var columns = new List<GridColumn<TItem>>(properties.Count);
        foreach (var prop in properties)
        {
            var getter = CompileAccessor<TItem>(prop);
            // Nullable<T> is unwrapped so that an int? column aligns and formats like an int.
            var underlying = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
            var isNumeric = IsNumeric(underlying);
            // Dates get monospace but keep left alignment; only numbers are right-aligned.
            var isDate = underlying == typeof(DateTime) || underlying == typeof(DateTimeOffset);

            columns.Add(new GridColumn<TItem>
            {
                Key = prop.Name,
                Header = Humanize(prop.Name),
                Value = getter,
                Align = isNumeric ? GridColumnAlign.Right : GridColumnAlign.Left,
                Monospace = isNumeric || isDate,
                Format = PickFormat(prop.Name, underlying, isNumeric, isDate),
                Sortable = true
            });
        }
        return columns;
    }

    /// <summary>Visible, not excluded from JSON, and a scalar we know how to render.</summary>
    private static bool IsRenderable(PropertyInfo p)
    {
        var browsable = p.GetCustomAttribute<BrowsableAttribute>();
        if (browsable is not null && !browsable.Browsable) return false;
        if (p.GetCustomAttribute<JsonIgnoreAttribute>() is not null) return false;
        return IsScalar(p.PropertyType);
    }

    private static bool IsScalar(Type t)
    {
        t = Nullable.GetUnderlyingType(t) ?? t;
        if (t.IsEnum) return true;
        return t == typeof(string)
            || t == typeof(Guid)
            || t == typeof(DateTime)
            || t == typeof(DateTimeOffset)
            || t == typeof(TimeSpan)
            || t == typeof(decimal)
            || t.IsPrimitive;
    }

    private static bool IsNumeric(Type t) =>
        t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort)
        || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong)
        || t == typeof(float) || t == typeof(double) || t == typeof(decimal);

    private static bool IsInteger(Type t) =>
        t == typeof(byte) || t == typeof(sbyte) || t == typeof(short) || t == typeof(ushort)
        || t == typeof(int) || t == typeof(uint) || t == typeof(long) || t == typeof(ulong);

    private static Func<object, string>? PickFormat(string name, Type underlying, bool numeric, bool date)
    {
        // Both date kinds are shown in local time at minute precision, e.g. "2024-03-05 14:07". A
        // null or mismatched value gives an empty string.
        if (date)
            return v => v is DateTime dt ? dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : v is DateTimeOffset dto ? dto.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
                : string.Empty;

        if (numeric)
        {
            // The size rule is decided by name suffix and only for numeric types, so "FileSize" or
            // "TotalBytes" render as file sizes, while a string "PageSize" does not.
            if (name.EndsWith("Size", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("Bytes", StringComparison.OrdinalIgnoreCase))
                return v => v == null ? "" : FileSizeFormatter.FormatAllowZero(ToInt64Clamped(v));
        }

        // Integers get group separators from the current culture, e.g. 1234567 → "1,234,567".
        // Floating and decimal values fall through to ToString.
        if (IsInteger(underlying))
            return v => v == null ? "" : string.Format("{0:N0}", v);

        // Leave non-numeric / unknown scalars to the generic ToString renderer.
        return null;
    }

    /// <summary>
    /// A ulong above long.MaxValue would throw in Convert.ToInt64, so it is shown as the largest
    /// size instead of breaking the render.
    /// </summary>
    private static long ToInt64Clamped(object v)
    {
        try { return Convert.ToInt64(v); } catch (OverflowException) { return long.MaxValue; }
    }

    /// <summary>
    /// Compiles a fast property accessor once. Boxed because the column model is non-generic
    /// over the value type.
    /// </summary>
    private static Func<TItem, object?> CompileAccessor<TItem>(PropertyInfo prop)
    {
        var param = Expression.Parameter(typeof(TItem), "x");
        var access = Expression.Property(param, prop);
        // The boxing Convert is required so value-type properties fit the Func<TItem, object?>
        // shape.
        var boxed = Expression.Convert(access, typeof(object));
        return Expression.Lambda<Func<TItem, object?>>(boxed, param).Compile();
    }

    /// <summary>
    /// "DetectedType" → "Detected Type"; inserts a space at a case or letter/digit boundary.
    /// </summary>
    internal static string Humanize(string name)
    {
        // Null or empty is returned unchanged rather than throwing.
        if (string.IsNullOrEmpty(name)) return name;
        var sb = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // A capital opens a word after a non-capital, or ends an acronym when lowercase
            // follows. "HTMLParser" → "HTML Parser", "FileID2" → "File ID 2".
            if (i > 0 && char.IsUpper(c) && (!char.IsUpper(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                sb.Append(' ');
            else if (i > 0 && char.IsDigit(c) && !char.IsDigit(name[i - 1]))
                sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }
}
