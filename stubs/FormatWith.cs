// Stand-in for the FormatWith package, which NuGet does not serve here: only the members this
// program calls. Fills each {name} in a string from a dictionary's entry of that name, or else
// from the public property of that name on an object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace FormatWith
{
    public enum MissingKeyBehaviour
    {
        ThrowException,
        Ignore
    }

    public static class StringExtensions
    {
        public static string FormatWith(this string format, object replacements)
        {
            return format.FormatWith(replacements, MissingKeyBehaviour.ThrowException);
        }

        public static string FormatWith(this string format, object replacements, MissingKeyBehaviour missingKeyBehaviour)
        {
            return Regex.Replace(format, @"\{(\w+)\}", m =>
            {
                string key = m.Groups[1].Value;
                var dict = replacements as IDictionary;
                if (dict != null && dict.Contains(key))
                {
                    return Convert.ToString(dict[key]);
                }
                var property = dict == null ? replacements.GetType().GetProperty(key) : null;
                if (property != null)
                {
                    return Convert.ToString(property.GetValue(replacements));
                }
                if (missingKeyBehaviour == MissingKeyBehaviour.Ignore)
                {
                    return m.Value;
                }
                throw new KeyNotFoundException("No replacement for {" + key + "}");
            });
        }
    }
}
