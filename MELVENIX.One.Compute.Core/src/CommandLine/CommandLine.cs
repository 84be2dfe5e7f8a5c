/*
 * Parses command-line arguments into a name-to-value dictionary in one pass in the constructor,
 * then offers typed lookups over that dictionary. An argument that starts with '-', '--' or '/'
 * names a parameter. Its value follows '=' or ':' in the same argument, or comes as the next plain
 * argument. A name with no value is stored as "true". The first value seen for a name wins, later
 * duplicates are ignored, and names are compared case-sensitively. The typed GetValue overloads
 * return the default only when the name is absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace MELVENIX.One.Compute.Core.CommandLine {
    public class CommandLine {
        public CommandLine(IEnumerable<string> arguments) {
            Parameters = new Dictionary<string,string>();
            // Split into at most three parts: an empty prefix part, the name, and the rest after
            // the first '=' or ':'; an argument without a prefix is a value and is not split.
            var splitter = new Regex(@"^-{1,2}|^/|(?<=^(?:-{1,2}|/)[^=:]*)[=:]", RegexOptions.IgnoreCase);
            // Strips one optional quote character from each end. For example, "a b" in double
            // quotes becomes a b.
            var remover = new Regex(@"^['""]?(.*?)['""]?$", RegexOptions.IgnoreCase);
            // Holds a name that arrived without an inline value while the loop waits to see
            // whether the next argument is its value.
            string currentParameter = null;

            foreach(var argument in arguments) {
                // Examples: --out=res.txt splits into "", "out", "res.txt" (three parts). -v
                // splits into "", "v" (two parts). file.txt stays one part. A plain value that
                // itself starts with '-' or '/', such as -5, is therefore read as a name.
                var parts = splitter.Split(argument, 3);
                switch(parts.Length) {
                    case 1:
                        // value for a pending parameter
                        if(currentParameter != null) {
                            // A value for a name that already has one is dropped, but the name
                            // still stops waiting.
                            if(!Parameters.ContainsKey(currentParameter)) {
                                parts[0] = remover.Replace(parts[0], "$1");
                                Parameters.Add(currentParameter, parts[0]);
                            }
                            currentParameter = null;
                        }
                        break;
                    case 2:
                        // potential switch, unless we get another value
                        if((currentParameter != null) && (!Parameters.ContainsKey(currentParameter))) {
                            Parameters.Add(currentParameter, "true");
                        }
                        currentParameter = parts[1];
                        break;
                    case 3:
                        // parameter with value
                        if((currentParameter != null) && (!Parameters.ContainsKey(currentParameter))) {
                            Parameters.Add(currentParameter, "true");
                        }
                        currentParameter = parts[1];
                        if(!Parameters.ContainsKey(currentParameter)) {
                            parts[2] = remover.Replace(parts[2], "$1");
                            Parameters.Add(currentParameter, parts[2]);
                        }
                        // The inline value used up this name, so a plain argument that follows is
                        // ignored rather than attached to it.
                        currentParameter = null;
                        break;
                }
            }
            // In case a parameter is still waiting
            if(currentParameter != null) {
                if(!Parameters.ContainsKey(currentParameter)) {
                    Parameters.Add(currentParameter, "true");
                }
            }
        }

        public Dictionary<string,string> Parameters { get; }

        public string this[string name] {
            get {
                // Throws KeyNotFoundException for an absent name, whereas the GetValue overloads
                // return a default.
                return Parameters[name];
            }
        }

        public string GetValue(string name, string defaultValue) {
            return Parameters.TryGetValue(name, out var val) ? val : defaultValue;
        }

        public bool GetValue(string name, bool defaultValue) {
            // Convert.ToBoolean accepts only true or false, in any letter case. A value such as
            // yes throws FormatException.
            return Parameters.ContainsKey(name) ? Convert.ToBoolean(this[name]) : defaultValue; 
        }

        public double GetValue(string name, double defaultValue) {
            // Uses the invariant culture, so 1.5 parses as one and a half on any machine locale.
            return Parameters.ContainsKey(name) ? double.Parse(this[name], CultureInfo.InvariantCulture) : defaultValue;
        }

        public int GetValue(string name, int defaultValue) {
            // Parses with the current culture, unlike the double overload. A non-numeric value
            // throws FormatException.
            return Parameters.ContainsKey(name) ? int.Parse(this[name]) : defaultValue;
        }

        public T GetValue<T>(string name, T defaultValue) where T : struct
        {
            // The struct constraint also admits types such as int, so the enum requirement is
            // checked at run time.
            if(!typeof(T).GetTypeInfo().IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }
            // Matches enum names in any letter case. An unparseable value returns the default
            // instead of throwing.
            return Parameters.TryGetValue(name, out var val) && Enum.TryParse(val, true, out T result) ? result : defaultValue;
        }
    }
}
