using System.Collections.Generic;
using System.Text;
using System.Web.Script.Serialization;

namespace Zennedex.CalligraphyMaker
{
    /// <summary>
    /// The little JSON the bridge speaks, through the framework's JavaScriptSerializer.
    /// </summary>
    public static class Json
    {
        /// <summary>A JSON string literal.</summary>
        public static string Str(string s)
        {
            return new JavaScriptSerializer().Serialize(s);
        }

        /// <summary>
        /// An object text of name, value pairs: names are quoted, values are raw JSON as given.
        /// </summary>
        public static string Obj(params string[] namesAndValues)
        {
            var sb = new StringBuilder("{");
            for (int i = 0; i + 1 < namesAndValues.Length; i += 2)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Str(namesAndValues[i])).Append(':').Append(namesAndValues[i + 1]);
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// A JSON object of strings as a dictionary; empty for null or empty text, and throws on
        /// malformed text.
        /// </summary>
        public static Dictionary<string, string> ParseStringMap(string text)
        {
            if (string.IsNullOrEmpty(text)) return new Dictionary<string, string>();
            return new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(text);
        }
    }
}
