/*
 * Gives enum values their names and readable display names through a cache built by reflection
 * once for each enum type. Each public method checks at run time that TEnum is an enum, then hands
 * off to Cache<TEnum>, whose static constructor runs on first use and fills lookup tables from the
 * enum's fields. Values that match no declared member come back as their number.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace System
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The constraints also admit non-enum structs such as int, so the enum check happens here
        /// and throws ArgumentException.
        /// </summary>
        public static string ToStringFast<TEnum>(this TEnum value) where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("TEnum must be an enumerated type.");

            return Cache<TEnum>.ToStringFast(value);
        }

        public static string GetDisplayName<TEnum>(this TEnum value) where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            if (!typeof(TEnum).IsEnum)
                throw new ArgumentException("TEnum must be an enumerated type.");

            return Cache<TEnum>.GetDisplayName(value);
        }

        /// <summary>
        /// Marks where a space goes: after a lowercase letter followed by an uppercase one, and
        /// after an uppercase letter that starts a new capitalised word. DisplayName becomes
        /// Display Name and HTTPServerError becomes HTTP Server Error.
        /// </summary>
        static readonly Regex _displayNameRegex = new Regex(@"([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        static readonly Dictionary<Type, string[]> _enumDisplayNames = new Dictionary<Type, string[]>();
        static readonly Dictionary<Type, KeyValuePair<Enum, string>[]> _enumNamePairs = new Dictionary<Type, KeyValuePair<Enum, string>[]>();
        static readonly Dictionary<Type, KeyValuePair<Enum, string>[]> _enumDisplayNamePairs = new Dictionary<Type, KeyValuePair<Enum, string>[]>();
        static readonly Dictionary<Type, Dictionary<Enum, string>> _enumDisplayNameMap = new Dictionary<Type, Dictionary<Enum, string>>();
        static readonly Dictionary<Type, Dictionary<Enum, string>> _enumCategories = new Dictionary<Type, Dictionary<Enum, string>>();
        static readonly Dictionary<Type, Dictionary<Enum, string>> _enumDescriptions = new Dictionary<Type, Dictionary<Enum, string>>();
        static readonly Dictionary<Type, KeyValuePair<Enum, IEnumerable<Attribute>>[]> _enumCustomAttributePairs = new Dictionary<Type, KeyValuePair<Enum, IEnumerable<Attribute>>[]>();

        /// <summary>
        /// As a generic static class it gets its own fields and static constructor for each TEnum,
        /// so reflection runs once per enum type and later lookups are plain dictionary reads.
        /// </summary>
        static class Cache<TEnum> where TEnum : struct, IConvertible, IComparable, IFormattable
        {
            static readonly Dictionary<string, TEnum> _valuesByName;
            static readonly Dictionary<string, TEnum> _valuesByNameIgnoreCase;
            static readonly Dictionary<TEnum, string> _namesByValue;
            static readonly Dictionary<TEnum, string> _displayNamesByValue;
            static readonly Dictionary<TEnum, string> _categoriesByValue;
            static readonly Dictionary<TEnum, string> _descriptionsByValue;
            static readonly TEnum _defaultValue;
            static readonly IReadOnlyCollection<TEnum> _values;

            static Cache()
            {
                _valuesByName = new Dictionary<string, TEnum>();
                _valuesByNameIgnoreCase = new Dictionary<string, TEnum>(StringComparer.OrdinalIgnoreCase);
                _namesByValue = new Dictionary<TEnum, string>();
                _displayNamesByValue = new Dictionary<TEnum, string>();
                _categoriesByValue = new Dictionary<TEnum, string>();
                _descriptionsByValue = new Dictionary<TEnum, string>();
                _defaultValue = default(TEnum);

                var fields = typeof(TEnum).GetFields(BindingFlags.Public | BindingFlags.Static);
                var values = new List<TEnum>(fields.Length);

                // Each public static field of an enum is one declared member, and Enum.Parse turns
                // its name back into its value.
                foreach (var field in fields)
                {
                    var name = field.Name;
                    var value = (TEnum)Enum.Parse(typeof(TEnum), name, false);
                    var displayName = field.GetCustomAttributes<CyveRel.Core.EnumDisplayNameAttribute>(false).Select(a => a.DisplayName).FirstOrDefault();
                    var category = field.GetCustomAttributes<CategoryAttribute>(false).Select(a => a.Category).FirstOrDefault();
                    var description = field.GetCustomAttributes<DescriptionAttribute>(false).Select(a => a.Description).FirstOrDefault();

                    values.Add(value);
                    _valuesByName.Add(name, value);
                    // Names differing only in case, such as Foo and FOO, collide in this table, so
                    // Add throws and the type initializer fails.
                    _valuesByNameIgnoreCase.Add(name, value);
                    // The indexer is used here rather than Add because several names may share one
                    // value; the last such field seen sets both its name and its display name.
                    _namesByValue[value] = name;

                    // An EnumDisplayNameAttribute takes precedence; without one the name is split
                    // at case changes by the regex, so ReadOnly shows as Read Only.
                    if (displayName == null)
                        displayName = _displayNameRegex.Replace(name, "$1 ");

                    _displayNamesByValue[value] = displayName;
                    // Category and description stay null when the field has no such attribute.
                    _categoriesByValue[value] = category;
                    _descriptionsByValue[value] = description;
                }

                _values = values.ToArray();
            }

            public static string ToStringFast(TEnum value)
            {
                // Misses for values with no declared member, such as combined flags; those are
                // formatted as a decimal number with the invariant culture, e.g. 5.
                if (!_namesByValue.TryGetValue(value, out var name))
                {
                    return value.ToString("D", CultureInfo.InvariantCulture);
                }

                return name;
            }

            public static string GetDisplayName(TEnum value)
            {
                // Uses the same numeric fallback as ToStringFast for values with no declared
                // member.
                if (!_displayNamesByValue.TryGetValue(value, out var displayName))
                {
                    return value.ToString("D", CultureInfo.InvariantCulture);
                }

                return displayName;
            }
        }
    }
}
