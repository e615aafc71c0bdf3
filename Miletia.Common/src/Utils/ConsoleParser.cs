/*
 * Turns console output into key/value pairs. Each byte line is decoded as UTF-8 and trimmed, and
 * only lines containing the separator are kept.
 */
using System.Collections.Generic;
using System.Text;

namespace Miletia.Common.Utils
{
    public class ConsoleParser
    {
        public static IDictionary<string, string> Parse(IList<byte[]> lines, string separator)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();
            foreach (var line in lines)
            {
                string stringLine = Encoding.UTF8.GetString(line).Trim();
                if (stringLine.Contains(separator))
                {
                    // Only the first two pieces are used. With separator ":", the line "a: b: c"
                    // gives key "a" and value "b", and "c" is dropped.
                    var parts = stringLine.Split(new[] { separator }, System.StringSplitOptions.None);
                    // The first line with a given key wins. Later duplicates are skipped instead
                    // of making Add throw.
                    if (!result.ContainsKey(parts[0].Trim()))
                    {
                        result.Add(parts[0].Trim(), parts[1].Trim());
                    }
                }
            }

            return result;
        }
    }
}
