namespace MELVENIX.One.Compute.StorageLibrary.Settings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using MELVENIX.One.Compute.Core.CommandLine;
    using MELVENIX.One.Compute.Core.Settings;

    /// <summary>
    /// Settings helper.
    /// </summary>
    public static class SettingsHelper
    {
        /// <summary>
        /// Load settings from environment variables as defined by ApplicationSettingAttribute properties in the given class.
        /// </summary>
        /// <typeparam name="T">The settings type.</typeparam>
        /// <returns>An instance of the settings.</returns>
        public static T FromEnvironment<T>()
            where T : new()
        {
            var result = new T();
            LoadSettingsFromEnvironment(result);
            return result;
        }

        /// <summary>
        /// Save settings to environment variables as defined by ApplicationSettingAttribute properties in the given object.
        /// </summary>
        /// <param name="settings">The settings object.</param>
        public static void ToEnvironment(object settings)
        {
            // Only properties marked with ApplicationSettingAttribute are written; the attribute's
            // VariableName wins over the property name when it is set.
            foreach (var propertyInfo in GetProperties(settings))
            {
                var attribute = propertyInfo.GetCustomAttribute<ApplicationSettingAttribute>();
                if (attribute != null)
                {
                    var value = propertyInfo.GetValue(settings);
                    // Null values are skipped, so an existing environment variable of that name is
                    // left as it was rather than cleared.
                    if (value != null)
                    {
                        // ToString uses the current culture, so a non-string value written here
                        // may not parse back in another culture.
                        Environment.SetEnvironmentVariable(string.IsNullOrEmpty(attribute.VariableName) ? propertyInfo.Name : attribute.VariableName, value.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Load settings from command arguments as defined by ApplicationSettingAttribute properties in the given class.
        /// </summary>
        /// <typeparam name="T">The settings type.</typeparam>
        /// <param name="commandLineArgs">The command line arguments.</param>
        /// <returns>An instance of the settings.</returns>
        public static T FromCommandLine<T>(string[] commandLineArgs)
             where T : new()
        {
            var result = new T();
            LoadSettingsFromCommandLine(result, commandLineArgs);
            return result;
        }

        /// <summary>
        /// Save settings to command line arguments as defined by ApplicationSettingAttribute properties in the given object.
        /// </summary>
        /// <param name="settings">The settings object.</param>
        /// <param name="escapeValues">Whether to escape the values or not (always escape if they contain space, semicolon, ampersand, pipe, angle brackets or parentheses).</param>
        /// <returns>The command line string.</returns>
        public static string ToCommandLine(object settings, bool escapeValues = false)
        {
            var result = new StringBuilder();
            foreach (var propertyInfo in GetProperties(settings))
            {
                var attribute = propertyInfo.GetCustomAttribute<ApplicationSettingAttribute>();
                if (attribute != null)
                {
                    var value = propertyInfo.GetValue(settings);
                    if (value != null)
                    {
                        var text = value.ToString();
                        // Quoting is forced when escapeValues is set, and otherwise only when the
                        // value holds a shell-sensitive character; values with only letters or
                        // digits stay bare.
                        if (escapeValues || text.Contains(" ") || text.Contains(";") || text.Contains("&") || text.Contains("|") || text.Contains("<") || text.Contains(">") || text.Contains("(") || text.Contains(")"))
                        {
                            // Inner double quotes are backslash-escaped before wrapping, so a
                            // value of say "a" b becomes "\"a\" b" inside the outer quotes.
                            text = text.Replace("\"", "\\\"");
                            value = "\"" + text + "\"";
                        }
                        else
                        {
                            value = text;
                        }

                        // The attribute's VariableName wins over the property name, as in the loaders.
                        result.Append($" /{(string.IsNullOrEmpty(attribute.VariableName) ? propertyInfo.Name : attribute.VariableName)}={value}");
                    }
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Convert settings object to simple string command line settings list in the  format of /Name=Value.
        /// </summary>
        /// <param name="settings">Setting object.</param>
        /// <returns>Command line list.</returns>
        public static string[] ToSettingsArray(object settings)
        {
            var result = new List<string>();
            foreach (var propertyInfo in GetProperties(settings))
            {
                var attribute = propertyInfo.GetCustomAttribute<ApplicationSettingAttribute>();
                if (attribute != null)
                {
                    var value = propertyInfo.GetValue(settings);
                    if (value != null)
                    {
                        // Unlike ToCommandLine, no quoting is applied: each element is a separate
                        // argument, so spaces need no escaping.
                        result.Add($"/{(string.IsNullOrEmpty(attribute.VariableName) ? propertyInfo.Name : attribute.VariableName)}={value}");
                    }
                }
            }

            return result.ToArray();
        }

        private static void LoadSettingsFromEnvironment(object settings)
        {
            foreach (var propertyInfo in GetProperties(settings))
            {
                var attribute = propertyInfo.GetCustomAttribute<ApplicationSettingAttribute>();
                if (attribute != null)
                {
                    var value = Environment.GetEnvironmentVariable(string.IsNullOrEmpty(attribute.VariableName) ? propertyInfo.Name : attribute.VariableName);
                    if (value != null)
                    {
                        // Strings are set directly; every other type goes through
                        // Convert.ChangeType, which throws on text it cannot parse, for example
                        // "abc" for an int or "yes" for a bool.
                        if (propertyInfo.PropertyType != typeof(string))
                        {
                            var convertedValue = Convert.ChangeType(value, propertyInfo.PropertyType);
                            propertyInfo.SetValue(settings, convertedValue);
                        }
                        else
                        {
                            propertyInfo.SetValue(settings, value);
                        }
                    }
                }
            }
        }

        private static void LoadSettingsFromCommandLine(object settings, string[] commandLineArgs)
        {
            // The parser is built before the raw arguments are stored, so CommandLineArguments
            // always holds exactly what the caller passed.
            var commandLine = new CommandLine(commandLineArgs);

            if (settings is CommandLineSettings commandLineSettings)
            {
                commandLineSettings.CommandLineArguments = commandLineArgs;
            }

            foreach (var propertyInfo in GetProperties(settings))
            {
                var attribute = propertyInfo.GetCustomAttribute<ApplicationSettingAttribute>();
                if (attribute != null)
                {
                    var variableName = string.IsNullOrEmpty(attribute.VariableName) ? propertyInfo.Name : attribute.VariableName;
                    // A parameter missing from the command line leaves the property at its
                    // default, such as MaxLogLevel staying Info.
                    var value = commandLine.Parameters.TryGetValue(variableName, out string item) ? item : null;
                    if (value != null)
                    {
                        if (propertyInfo.PropertyType != typeof(string))
                        {
                            // Conversion failure throws and aborts loading; properties handled
                            // earlier in the loop keep their new values.
                            var convertedValue = Convert.ChangeType(value, propertyInfo.PropertyType);
                            propertyInfo.SetValue(settings, convertedValue);
                        }
                        else
                        {
                            propertyInfo.SetValue(settings, value);
                        }
                    }
                }
            }
        }

        private static IEnumerable<PropertyInfo> GetProperties(object settings)
        {
            // FlattenHierarchy has no effect on instance members, but inherited public instance
            // properties are returned anyway, so attributed properties on base classes are
            // included.
            return settings.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
        }
    }
}
