/*
 * Stand-in for the Windows Event Log reader API (System.Diagnostics.Eventing.Reader). A log named
 * <log> is the file WINDOWS_HOST_DIR/eventlogs/<log>.xml: Event elements in the Windows event
 * schema (xmlns http://schemas.microsoft.com/win/2004/08/events/event) under one root element.
 * The reader keeps the events that the query selects; of the XPath query it understands the
 * EventID list and the lower bound of TimeCreated/@SystemTime, which is what the collector asks.
 * A log that does not exist throws EventLogException. Sessions are accepted and not used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using System.Xml;
using WindowsHost;

namespace System.Diagnostics.Eventing.Reader
{
    public enum SessionAuthentication
    {
        Default = 0,
        Negotiate = 1,
        Kerberos = 2,
        Ntlm = 3
    }

    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message) : base(message)
        {
        }

        public EventLogException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public class EventLogSession : IDisposable
    {
        public EventLogSession(string server)
        {
        }

        public EventLogSession(string server, string domain, string user, SecureString password, SessionAuthentication logOnType)
        {
        }

        public void Dispose()
        {
        }
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        public EventLogSession Session { get; set; }

        internal string Path { get; }

        internal string Query { get; }
    }

    public class EventLogReader : IDisposable
    {
        private const string EventNamespace = "http://schemas.microsoft.com/win/2004/08/events/event";
        private readonly Queue<EventRecord> _events = new Queue<EventRecord>();

        /// <summary>
        /// Reads the whole log and keeps the selected events, so a missing or unreadable log
        /// throws here, as the real reader does when it opens the channel.
        /// </summary>
        public EventLogReader(EventLogQuery eventQuery)
        {
            string file = HostDir.Get("eventlogs", eventQuery.Path + ".xml");
            if (file == null || !File.Exists(file))
            {
                throw new EventLogException("The specified channel could not be found: " + eventQuery.Path);
            }
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(file);
            }
            catch (XmlException ex)
            {
                throw new EventLogException("The event log " + eventQuery.Path + " could not be read.", ex);
            }
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            nsmgr.AddNamespace("e", EventNamespace);

            string query = eventQuery.Query ?? "*";
            List<int> ids = new List<int>();
            foreach (Match m in Regex.Matches(query, @"EventID\s*=\s*(\d+)"))
            {
                ids.Add(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
            }
            Match since = Regex.Match(query, @"@SystemTime\s*>=\s*'([^']+)'");
            DateTime lowerBound = since.Success ? ParseUtc(since.Groups[1].Value) : DateTime.MinValue;

            foreach (XmlElement element in doc.SelectNodes("//e:Event", nsmgr))
            {
                EventRecord record = new EventRecord(element, nsmgr);
                if (ids.Count > 0 && !ids.Contains(record.Id))
                {
                    continue;
                }
                if (since.Success)
                {
                    XmlElement time = element.SelectSingleNode("e:System/e:TimeCreated", nsmgr) as XmlElement;
                    if (time == null || ParseUtc(time.GetAttribute("SystemTime")) < lowerBound)
                    {
                        continue;
                    }
                }
                _events.Enqueue(record);
            }
        }

        /// <summary>
        /// The next selected event, or null after the last one.
        /// </summary>
        public EventRecord ReadEvent()
        {
            return _events.Count > 0 ? _events.Dequeue() : null;
        }

        public void Dispose()
        {
            _events.Clear();
        }

        private static DateTime ParseUtc(string text)
        {
            DateTime value;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
            {
                return value;
            }
            return DateTime.MinValue;
        }
    }

    public class EventRecord : IDisposable
    {
        private readonly string _xml;
        private readonly string _message;

        internal EventRecord(XmlElement element, XmlNamespaceManager nsmgr)
        {
            _xml = element.OuterXml;
            int id;
            XmlNode idNode = element.SelectSingleNode("e:System/e:EventID", nsmgr);
            Id = idNode != null && int.TryParse(idNode.InnerText.Trim(), out id) ? id : 0;
            XmlNode channel = element.SelectSingleNode("e:System/e:Channel", nsmgr);
            LogName = channel != null ? channel.InnerText.Trim() : null;
            XmlNode message = element.SelectSingleNode("e:RenderingInfo/e:Message", nsmgr);
            _message = message != null ? message.InnerText : null;
        }

        public int Id { get; }

        public string LogName { get; }

        /// <summary>
        /// The Event element as it stands in the log, with its xmlns.
        /// </summary>
        public string ToXml()
        {
            return _xml;
        }

        /// <summary>
        /// The rendered message when the log carries one (RenderingInfo/Message); null otherwise,
        /// as for an event whose message resources are not on the machine.
        /// </summary>
        public string FormatDescription()
        {
            return _message;
        }

        public void Dispose()
        {
        }
    }
}
