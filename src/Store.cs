using System;
using System.IO;
using System.Text;

namespace Zennedex.CalligraphyMaker
{
    /// <summary>
    /// Named JSON stores of the panel, each a file under the user's application data.
    /// </summary>
    public static class Store
    {
        /// <summary>
        /// Writes the text as UTF-8 to &lt;name&gt;.json, replacing an earlier write; a name that
        /// is empty or not a plain file name throws ArgumentException.
        /// </summary>
        public static void Write(string name, string json)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("not a plain store name: " + name, "name");
            }
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Zennedex", "CalligraphyMaker");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name + ".json"), json ?? "", new UTF8Encoding(false));
        }
    }
}
