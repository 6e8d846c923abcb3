/*
 * Stand-in for Windows Management Instrumentation (System.Management), which Mono cannot query:
 * built into the program in place of the real assembly when not building on Windows. It answers
 * "SELECT a,b FROM Class" from the instances in an XML file named by the CRASHCART_WMI_FILE
 * setting, for example:
 *   <Wmi><Namespace Name="root\cimv2"><Class Name="Win32_PhysicalMemory">
 *     <Instance><Property Name="Capacity" Type="uint64">8589934592</Property></Instance>
 *   </Class></Namespace></Wmi>
 * Property types are CIM names (uint16, uint32, uint64, boolean, string) and come back as the
 * matching CLR types. No file or an unknown namespace, an unknown class, and a property that an
 * instance lacks raise ManagementException with the status Windows gives for each.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    /// <summary>
    /// Answers WMI queries from an XML file: Get matches the query text, finds the scope's
    /// namespace and then the class in that file, and wraps each instance's selected properties,
    /// typed by Value, in an object whose indexer throws for any name it lacks.
    /// </summary>
    internal enum ManagementStatus
    {
        Timedout = 0x40004,
        NotFound = unchecked((int)0x80041002),
        AccessDenied = unchecked((int)0x80041003),
        InvalidNamespace = unchecked((int)0x8004100E),
        InvalidClass = unchecked((int)0x80041010)
    }

    internal class ManagementException : Exception
    {
        internal ManagementException(ManagementStatus status, string message) : base(message) { ErrorCode = status; }
        internal ManagementStatus ErrorCode { get; private set; }
    }

    internal class ConnectionOptions { internal TimeSpan Timeout { get; set; } }

    internal class EnumerationOptions
    {
        internal bool ReturnImmediately { get; set; }
        internal bool Rewindable { get; set; }
        internal TimeSpan Timeout { get; set; }
    }

    internal class ManagementScope
    {
        internal readonly string Path;
        /// <summary>
        /// The connection options, and any timeout in them, are ignored here, while the real class
        /// uses them when connecting.
        /// </summary>
        internal ManagementScope(string path, ConnectionOptions options) { Path = path; }
    }

    internal class ObjectQuery
    {
        internal readonly string QueryString;
        internal ObjectQuery(string query) { QueryString = query; }
    }

    internal class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> values;
        internal ManagementObject(Dictionary<string, object> values) { this.values = values; }
        internal object this[string name]
        {
            get
            {
                object value;
                if (!values.TryGetValue(name, out value)) throw new ManagementException(ManagementStatus.NotFound, "Not found");
                return value;
            }
        }
        public void Dispose() { }
    }

    internal class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    internal class ManagementObjectSearcher : IDisposable
    {
        static readonly Regex Select = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        readonly ManagementScope scope;
        readonly ObjectQuery query;
        /// <summary>
        /// The enumeration options are ignored, so their timeout never applies here, unlike on
        /// Windows.
        /// </summary>
        internal ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) { this.scope = scope; this.query = query; }

        internal ManagementObjectCollection Get()
        {
            Match parts = Select.Match(query.QueryString);
            if (!parts.Success) throw new ArgumentException("Only SELECT columns FROM Class queries are answered.");
            // A * column is taken as a property name, so SELECT * gives objects with no properties
            // here, where Windows returns all of them.
            string[] names = parts.Groups[1].Value.Split(',').Select(n => n.Trim()).ToArray();
            string file = Environment.GetEnvironmentVariable("CRASHCART_WMI_FILE");
            if (string.IsNullOrEmpty(file) || !IO.File.Exists(file)) throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
            var document = new XmlDocument();
            document.Load(file);
            XmlElement space = document.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e =>
                e.Name == "Namespace" && string.Equals(e.GetAttribute("Name"), scope.Path, StringComparison.OrdinalIgnoreCase));
            if (space == null) throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
            XmlElement type = space.ChildNodes.OfType<XmlElement>().FirstOrDefault(e =>
                e.Name == "Class" && string.Equals(e.GetAttribute("Name"), parts.Groups[2].Value, StringComparison.OrdinalIgnoreCase));
            if (type == null) throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");
            var found = new List<ManagementObject>();
            foreach (XmlElement instance in type.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Instance"))
            {
                // A selected object carries only the selected properties that the instance has.
                var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (XmlElement property in instance.ChildNodes.OfType<XmlElement>().Where(e => e.Name == "Property"))
                    if (names.Contains(property.GetAttribute("Name"), StringComparer.OrdinalIgnoreCase))
                        values[property.GetAttribute("Name")] = Value(property.GetAttribute("Type"), property.InnerText);
                found.Add(new ManagementObject(values));
            }
            return new ManagementObjectCollection(found);
        }

        static object Value(string type, string text)
        {
            switch (type)
            {
                case "uint16": return ushort.Parse(text, CultureInfo.InvariantCulture);
                case "uint32": return uint.Parse(text, CultureInfo.InvariantCulture);
                case "uint64": return ulong.Parse(text, CultureInfo.InvariantCulture);
                case "boolean": return bool.Parse(text);
                case "string": return text;
                default: throw new FormatException("Unknown CIM type " + type + ".");
            }
        }

        public void Dispose() { }
    }
}
