/*
 * Stand-in for the Windows event log reader (System.Diagnostics.Eventing.Reader), which Mono does
 * not have: built into the program when not building on Windows. Events come from Event Viewer XML
 * exports, an Events root holding Event elements in the event namespace. A log-name query reads
 * <folder>/<LogName>.xml, the folder named by the CRASHCART_EVENT_LOGS setting; with no setting or
 * no such file the log cannot be opened, as on a PC where it is missing. A file-path query reads
 * the given file as the same XML. The query text is an XPath filter that System.Xml evaluates on
 * each event, copied without its namespace. XPath 1.0 compares with >= and <= as numbers, so each
 * event's SystemTime is replaced by its UTC ticks on loading, and each round-trip time quoted in
 * the query by its ticks too. Forward order is oldest first by EventRecordID.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    internal enum PathType { LogName = 1, FilePath = 2 }

    internal class EventLogException : Exception
    {
        internal EventLogException(string message, Exception inner = null) : base(message, inner) { }
    }

    internal class EventLogNotFoundException : EventLogException
    {
        internal EventLogNotFoundException(string message) : base(message) { }
    }

    internal class EventLogQuery
    {
        internal readonly string Path, Query;
        internal readonly PathType Type;
        internal bool ReverseDirection { get; set; }
        internal EventLogQuery(string path, PathType pathType, string query) { Path = path; Type = pathType; Query = query; }
    }

    internal class EventLogPropertySelector : IDisposable
    {
        internal readonly string[] Paths;
        internal EventLogPropertySelector(IEnumerable<string> propertyQueries) { Paths = propertyQueries.ToArray(); }
        public void Dispose() { }
    }

    internal abstract class EventRecord : IDisposable
    {
        internal abstract int Id { get; }
        internal abstract long? RecordId { get; }
        internal abstract DateTime? TimeCreated { get; }
        public void Dispose() { }
    }

    internal class EventLogRecord : EventRecord
    {
        internal readonly XmlDocument Xml;
        readonly int id;
        readonly long? recordId;
        readonly DateTime? created;
        internal EventLogRecord(XmlDocument xml, int id, long? recordId, DateTime? created)
        { Xml = xml; this.id = id; this.recordId = recordId; this.created = created; }
        internal override int Id { get { return id; } }
        internal override long? RecordId { get { return recordId; } }
        /// <summary>
        /// Local time, as the Windows reader gives it.
        /// </summary>
        internal override DateTime? TimeCreated { get { return created; } }
        internal IList<object> GetPropertyValues(EventLogPropertySelector selector)
        {
            return selector.Paths.Select(path => { XmlNode node = Xml.SelectSingleNode(path); return node == null ? null : (object)node.InnerText; }).ToList();
        }
    }

    internal class EventLogReader : IDisposable
    {
        const string EventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";
        readonly Queue<EventLogRecord> records;
        internal int BatchSize { get; set; }

        internal EventLogReader(EventLogQuery query)
        {
            string folder = Environment.GetEnvironmentVariable("CRASHCART_EVENT_LOGS");
            string file = query.Type == PathType.FilePath ? query.Path
                : string.IsNullOrEmpty(folder) ? null : IO.Path.Combine(folder, query.Path + ".xml");
            if (file == null || !IO.File.Exists(file)) throw new EventLogNotFoundException("The event log " + query.Path + " could not be found.");
            try
            {
                XPathExpression filter = XPathExpression.Compile(NumericTimes(query.Query));
                IEnumerable<EventLogRecord> found = Load(file).Where(r => r.Xml.CreateNavigator().SelectSingleNode(filter) != null).OrderBy(r => r.RecordId);
                records = new Queue<EventLogRecord>(query.ReverseDirection ? found.Reverse() : found);
            }
            catch (XmlException error) { throw new EventLogException("The event log " + query.Path + " could not be read.", error); }
            catch (XPathException error) { throw new EventLogException("The specified query is invalid.", error); }
        }

        internal EventRecord ReadEvent(TimeSpan timeout) { return records.Count == 0 ? null : records.Dequeue(); }

        public void Dispose() { }

        static IEnumerable<EventLogRecord> Load(string file)
        {
            var source = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(file, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                source.Load(reader);
            XmlElement root = source.DocumentElement;
            IEnumerable<XmlElement> events = root.LocalName == "Event" ? new[] { root } : root.ChildNodes.OfType<XmlElement>();
            var loaded = new List<EventLogRecord>();
            foreach (XmlElement item in events.Where(e => e.LocalName == "Event" && e.NamespaceURI == EventNamespace))
            {
                var xml = new XmlDocument();
                xml.AppendChild(Plain(xml, item));
                int id;
                long number;
                DateTimeOffset time = default(DateTimeOffset);
                XmlElement created = xml.SelectSingleNode("Event/System/TimeCreated") as XmlElement;
                bool dated = created != null && DateTimeOffset.TryParse(created.GetAttribute("SystemTime"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time);
                if (dated) created.SetAttribute("SystemTime", Ticks(time));
                int.TryParse(Text(xml, "Event/System/EventID"), NumberStyles.None, CultureInfo.InvariantCulture, out id);
                bool numbered = long.TryParse(Text(xml, "Event/System/EventRecordID"), NumberStyles.None, CultureInfo.InvariantCulture, out number);
                loaded.Add(new EventLogRecord(xml, id, numbered ? number : (long?)null, dated ? time.UtcDateTime.ToLocalTime() : (DateTime?)null));
            }
            return loaded;
        }

        static string Text(XmlDocument xml, string path)
        {
            XmlNode node = xml.SelectSingleNode(path);
            return node == null ? null : node.InnerText.Trim();
        }

        /// <summary>
        /// Copies an element and its content without namespaces, so the unprefixed names of the
        /// query find it.
        /// </summary>
        static XmlElement Plain(XmlDocument xml, XmlElement from)
        {
            XmlElement copy = xml.CreateElement(from.LocalName);
            foreach (XmlAttribute attribute in from.Attributes)
                if (attribute.Name != "xmlns" && attribute.Prefix != "xmlns") copy.SetAttribute(attribute.LocalName, attribute.Value);
            foreach (XmlNode child in from.ChildNodes)
            {
                if (child is XmlElement) copy.AppendChild(Plain(xml, (XmlElement)child));
                else if (child is XmlCharacterData && !(child is XmlComment)) copy.AppendChild(xml.CreateTextNode(child.Value));
            }
            return copy;
        }

        static string Ticks(DateTimeOffset time) { return time.UtcTicks.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Replaces each quoted round-trip time in the query with its UTC ticks and leaves every
        /// other character as written.
        /// </summary>
        static string NumericTimes(string query)
        {
            var text = new StringBuilder();
            for (int i = 0; i < query.Length; i++)
            {
                char c = query[i];
                int close = c == '\'' || c == '"' ? query.IndexOf(c, i + 1) : -1;
                if (close < 0) { text.Append(c); continue; }
                DateTimeOffset time;
                string literal = query.Substring(i, close - i + 1);
                text.Append(DateTimeOffset.TryParseExact(literal.Substring(1, literal.Length - 2), "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out time) ? Ticks(time) : literal);
                i = close;
            }
            return text.ToString();
        }
    }
}
