// Stand-in for Android's resource tables: maps ids to names through the app's generated Resource class (and the
// stand-in's Android.Resource for framework ids) and reads the resource files copied to <output>/Resources.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace AndroidStub
{
    internal static class ResourceTable
    {
        static readonly object _gate = new object();
        static Dictionary<int, (string Type, string Name)> _names;
        static Dictionary<string, int> _ids;
        static readonly Dictionary<string, Dictionary<string, XElement>> _values = new Dictionary<string, Dictionary<string, XElement>>();
        static readonly Dictionary<string, XDocument> _documents = new Dictionary<string, XDocument>();

        internal static Assembly AppAssembly;

        internal static XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        internal static string Folder => Path.Combine(AppContext.BaseDirectory, "Resources");

        static void EnsureIds()
        {
            lock (_gate)
            {
                if (_names != null)
                    return;
                _names = new Dictionary<int, (string, string)>();
                _ids = new Dictionary<string, int>(StringComparer.Ordinal);
                Type appResource = FindAppResourceClass();
                if (appResource != null)
                    AddIds(appResource, false);
                AddIds(typeof(Android.Resource), true);
            }
        }

        static Type FindAppResourceClass()
        {
            IEnumerable<Assembly> assemblies = AppAssembly != null ? new[] { AppAssembly } : AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                if (assembly == typeof(ResourceTable).Assembly || assembly.IsDynamic)
                    continue;
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException exception)
                {
                    types = exception.Types.Where(t => t != null).ToArray();
                }
                Type found = types.FirstOrDefault(t => t.Name == "Resource" && t.DeclaringType == null
                    && (t.GetNestedType("Id") != null || t.GetNestedType("Layout") != null || t.GetNestedType("String") != null));
                if (found != null)
                    return found;
            }
            return null;
        }

        static void AddIds(Type resourceClass, bool framework)
        {
            foreach (Type nested in resourceClass.GetNestedTypes())
            {
                string type = TypeName(nested.Name);
                foreach (FieldInfo field in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (field.FieldType != typeof(int))
                        continue;
                    int id = (int)field.GetValue(null);
                    string key = (framework ? "android:" : "") + type + "/" + field.Name;
                    _ids[key] = id;
                    if (!_names.ContainsKey(id))
                        _names[id] = (type, field.Name);
                }
            }
        }

        static string TypeName(string nestedClassName)
        {
            switch (nestedClassName)
            {
                case "Attribute": return "attr";
                case "Boolean": return "bool";
                case "Dimension": return "dimen";
                default: return nestedClassName.ToLowerInvariant();
            }
        }

        internal static bool TryGetName(int id, out string type, out string name)
        {
            EnsureIds();
            if (_names.TryGetValue(id, out var entry))
            {
                type = entry.Type;
                name = entry.Name;
                return true;
            }
            type = name = null;
            return false;
        }

        /// <summary>The name of an id, or its number when the Resource class lacks it.</summary>
        internal static string NameOf(int id) => TryGetName(id, out _, out string name) ? name : "0x" + id.ToString("x8");

        internal static string NameOf(int id, string expectedType)
        {
            if (!TryGetName(id, out string type, out string name))
                throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x8"));
            if (expectedType != null && type != expectedType)
                throw new Android.Content.Res.Resources.NotFoundException("Resource ID #0x" + id.ToString("x8") + " is a " + type + ", not a " + expectedType);
            return name;
        }

        /// <summary>The id of type/name (exact name first, then ignoring case); 0 when unknown.</summary>
        internal static int GetId(string type, string name, bool framework = false)
        {
            EnsureIds();
            string prefix = (framework ? "android:" : "") + type + "/";
            if (_ids.TryGetValue(prefix + name, out int id))
                return id;
            // Unlike Android's Resources.GetIdentifier, which matches a name only exactly, this
            // stub falls back to a name that differs only in case before returning 0.
            foreach (var pair in _ids)
                if (pair.Key.StartsWith(prefix, StringComparison.Ordinal) && string.Equals(pair.Key.Substring(prefix.Length), name, StringComparison.OrdinalIgnoreCase))
                    return pair.Value;
            return 0;
        }

        /// <summary>Parses "@type/name", "@+id/name" or "@android:type/name" to an id (0 when not a reference or unknown).</summary>
        internal static int ParseReference(string value)
        {
            // A "?" theme attribute reference gives the attribute's own id here. Android would
            // resolve it through the current theme to the value the theme sets.
            if (string.IsNullOrEmpty(value) || value[0] != '@' && value[0] != '?')
                return 0;
            string text = value.Substring(1).TrimStart('+');
            bool framework = text.StartsWith("android:", StringComparison.Ordinal);
            if (framework)
                text = text.Substring("android:".Length);
            int slash = text.IndexOf('/');
            if (slash < 0)
                return 0;
            return GetId(text.Substring(0, slash), text.Substring(slash + 1), framework);
        }

        /// <summary>The file of a layout, menu, xml or raw resource, or null when it isn't there.</summary>
        internal static string FindFile(string folder, string name)
        {
            string directory = Path.Combine(Folder, folder);
            if (!Directory.Exists(directory))
                return null;
            string exact = Directory.GetFiles(directory).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name);
            return exact ?? Directory.GetFiles(directory).FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static XDocument LoadXml(string folder, int id, string type)
        {
            string name = NameOf(id, type);
            string file = FindFile(folder, name);
            if (file == null)
                throw new Android.Content.Res.Resources.NotFoundException("No " + folder + " file for " + type + "/" + name + " in " + Path.Combine(Folder, folder));
            lock (_gate)
            {
                if (!_documents.TryGetValue(file, out XDocument document))
                    _documents[file] = document = XDocument.Load(file);
                return document;
            }
        }

        /// <summary>
        /// The value element of type/name (string, plurals, string-array, color, ...) for the language, from
        /// values-&lt;lang&gt;-r&lt;REGION&gt;, values-&lt;lang&gt; or values.
        /// </summary>
        internal static XElement FindValue(string type, string name, Java.Util.Locale locale)
        {
            foreach (string qualifier in Qualifiers(locale))
            {
                Dictionary<string, XElement> table = Values(qualifier);
                if (table.TryGetValue(type + "/" + name, out XElement element))
                    return element;
            }
            return null;
        }

        /// <summary>
        /// Only language and region qualifiers are tried, most specific first, then the plain
        /// values folder. Android also weighs other configuration qualifiers, such as density,
        /// screen size or night mode, which this stub ignores.
        /// </summary>
        static IEnumerable<string> Qualifiers(Java.Util.Locale locale)
        {
            if (locale != null && !string.IsNullOrEmpty(locale.Language))
            {
                if (!string.IsNullOrEmpty(locale.Country))
                    yield return "values-" + locale.Language + "-r" + locale.Country;
                yield return "values-" + locale.Language;
            }
            yield return "values";
        }

        static Dictionary<string, XElement> Values(string qualifier)
        {
            lock (_gate)
            {
                if (_values.TryGetValue(qualifier, out var table))
                    return table;
                table = new Dictionary<string, XElement>();
                string directory = Path.Combine(Folder, qualifier);
                if (Directory.Exists(directory))
                {
                    foreach (string file in Directory.GetFiles(directory, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                    {
                        foreach (XElement element in XDocument.Load(file).Root.Elements())
                        {
                            string type = element.Name.LocalName;
                            if (type == "item" && element.Attribute("type") != null)
                                type = element.Attribute("type").Value;
                            else if (type == "integer-array" || type == "array")
                                type = "array";
                            else if (type == "string-array")
                                type = "array";
                            string name = (string)element.Attribute("name");
                            if (name != null)
                                table[type + "/" + name] = element;
                        }
                    }
                }
                _values[qualifier] = table;
                return table;
            }
        }
    }
}
