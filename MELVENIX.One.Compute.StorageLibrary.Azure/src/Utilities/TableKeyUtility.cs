using System.Text;

namespace MELVENIX.One.Compute.StorageLibrary.Azure.Utilities
{
    public static class TableKeyUtility
    {
        /// <summary>
        /// Makes a value usable as a table key: '/', '\', '#', '?', control characters and the
        /// escape character '%' itself become %XX.
        /// </summary>
        public static string Escape(string key)
        {
            var escaped = new StringBuilder(key.Length);
            foreach (var c in key)
            {
                if (c is '/' or '\\' or '#' or '?' or '%' || char.IsControl(c))
                    escaped.Append('%').Append(((int)c).ToString("X2"));
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }
    }
}
