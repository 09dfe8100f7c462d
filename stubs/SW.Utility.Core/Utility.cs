/*
 * Stand-in for the maker's SW.Utility.Core helpers, which no registry serves: text forms of byte
 * arrays and of number arrays, and a plain dump of an object's public properties.
 */
using System.Collections;
using System.Reflection;
using System.Text;

namespace SW.Utility.Core
{
    public static class Utility
    {
        /// <summary>
        /// The byte count as four hex digits, then every byte as two upper-case hex digits, all
        /// separated by dots: { 0xAB, 0x01 } gives "0002.AB.01".
        /// </summary>
        public static string Stringify(byte[] data)
        {
            return string.Join(".", new[] { data.Length.ToString("X4") }.Concat(data.Select(b => b.ToString("X2"))));
        }

        /// <summary>
        /// The numbers as they stand, joined by dots; this stand-in decodes nothing.
        /// </summary>
        public static string Log(ulong[] values)
        {
            return string.Join(".", values);
        }
    }

    public static class ObjectDumper
    {
        /// <summary>
        /// Lists the public properties of obj as "Name: value", descending into class values and
        /// the items of lists down to depth levels, each level indented by indent spaces.
        /// </summary>
        public static string Dump(object? obj, bool typeNames, bool newLines, int depth, int indent)
        {
            var sb = new StringBuilder();
            DumpInto(sb, obj, typeNames, newLines ? Environment.NewLine : "; ", depth, indent, 0);
            return sb.ToString();
        }

        static void DumpInto(StringBuilder sb, object? obj, bool typeNames, string separator, int depth, int indent, int level)
        {
            if (obj == null)
            {
                return;
            }
            var pad = new string(' ', indent * level);
            if (typeNames)
            {
                sb.Append(pad).Append(obj.GetType().Name).Append(separator);
            }
            foreach (var prop in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (prop.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                var value = prop.GetValue(obj);
                sb.Append(pad).Append(prop.Name).Append(": ");
                if (value is IEnumerable items && value is not string)
                {
                    var list = items.Cast<object?>().ToList();
                    sb.Append(string.Join(", ", list.Where(i => i == null || IsPlain(i.GetType())))).Append(separator);
                    if (level < depth)
                    {
                        foreach (var item in list.Where(i => i != null && !IsPlain(i.GetType())))
                        {
                            DumpInto(sb, item, typeNames, separator, depth, indent, level + 1);
                        }
                    }
                }
                else if (value != null && !IsPlain(value.GetType()))
                {
                    sb.Append(separator);
                    if (level < depth)
                    {
                        DumpInto(sb, value, typeNames, separator, depth, indent, level + 1);
                    }
                }
                else
                {
                    sb.Append(value).Append(separator);
                }
            }
        }

        static bool IsPlain(Type type) => type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);
    }
}
