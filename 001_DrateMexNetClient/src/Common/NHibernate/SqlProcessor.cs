/*
 * Rewrites a logged SQL string, whose parameter listings such as "?p0 = value [Type: T ..." follow
 * a semicolon, into SQL with the values inlined. ExtractArguments parses the listings into a
 * name-to-value map through Convert. PatchSql then keeps only the text before the first listing,
 * inlines each value and breaks lines after semicolons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Common.NHibernate
{
    public class SqlProcessor
    {
        public static Dictionary<string, Func<string, string>> valueConverters = new Dictionary<string, Func<string, string>>{
            {"DateTime", ConvertDateTime}
        };

        public static string ExtractArguments(string sql)
        {
            sql = sql.Replace("\n", "");
            sql = sql.Replace("\r", "");
            // The lookbehind makes a listing count only when a semicolon appears somewhere before
            // it in the flattened text.
            var paramReg = new Regex(@"(?<=;.*)(?<name>\?p\d+)\s=\s(?<value>.+?)\s\[Type\:\s(?<type>\w+)\s");
            var sqlLength = sql.Length;
            var matches = paramReg.Matches(sql).Cast<Match>().ToArray();
            // With no listings, the whole text is kept and no references get replaced.
            if (matches.Length > 0)
                sqlLength = matches[0].Index;
            // A parameter name listed again later keeps its first value.
            var nameToValue = matches
                .GroupBy(c => c.Groups["name"].Value, (name, listings) => listings.First())
                .ToDictionary(c => c.Groups["name"].Value, m => Convert(m.Groups["value"].Value, m.Groups["type"].Value));
            var referenceReg = new Regex(@"(?<name>\?p\d+)");
            return PatchSql(referenceReg, sql, sqlLength, nameToValue);
        }

        public static string PatchSql(Regex paramReg, string sql, int sqlLength, Dictionary<string, string> nameToValue)
        {
            sql = paramReg.Replace(sql.Substring(0, sqlLength),
                m => {
                    var name = m.Groups["name"].Value;
                    if (!nameToValue.ContainsKey(name))
                        return m.Value;

                    return $"{nameToValue[name]}/*{name}*/";
                });
            return sql.Replace(";", ";" + Environment.NewLine);
        }

        public static string Convert(string value, string type)
        {
            if (valueConverters.ContainsKey(type))
                return valueConverters[type].Invoke(value);
            return value;
        }

        public static string ConvertDateTime(string value)
        {
            // TryParse uses the current culture, and text it cannot parse is returned unquoted.
            if (DateTime.TryParse(value, out var dateTime))
                value = $"'{dateTime.ToString("yyyy-MM-dd HH:mm:ss")}'";
            return value;
        }
    }
}
