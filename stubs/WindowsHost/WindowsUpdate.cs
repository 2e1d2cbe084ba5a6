/*
 * Stand-in for the Windows Update Agent API (WUApiLib, the COM interop of wuapi.dll), with only
 * the updates search that the collector makes. The machine's updates are
 * WINDOWS_HOST_DIR/updates.xml:
 *   <Updates><Update><Title/><KBArticleID/>...<MsrcSeverity/><IsInstalled>0|1</IsInstalled></Update>...</Updates>
 * Search keeps those that the criteria's IsInstalled term selects (all of them without one).
 * Without the file the search fails with a COMException, as the agent does when it cannot serve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using WindowsHost;

namespace WUApiLib
{
    public interface IUpdateSearcher
    {
        ISearchResult Search(string criteria);
    }

    public interface ISearchResult
    {
        UpdateCollection Updates { get; }
    }

    public interface IUpdate
    {
        string Title { get; }

        /// <summary>
        /// "Critical", "Important", "Moderate", "Low", or "" for an update that is not a
        /// security update.
        /// </summary>
        string MsrcSeverity { get; }

        StringCollection KBArticleIDs { get; }
    }

    public class UpdateSession
    {
        public IUpdateSearcher CreateUpdateSearcher()
        {
            return new UpdateSearcher();
        }
    }

    public class UpdateCollection : List<IUpdate>
    {
    }

    public class StringCollection : List<string>
    {
    }

    internal class UpdateSearcher : IUpdateSearcher
    {
        // WU_E_NO_SERVICE
        private const int NoService = unchecked((int)0x80240001);

        public ISearchResult Search(string criteria)
        {
            Match term = Regex.Match(criteria, @"IsInstalled\s*=\s*(\d+)", RegexOptions.IgnoreCase);
            string file = HostDir.Get("updates.xml");
            if (file == null || !File.Exists(file))
            {
                throw new COMException("Windows Update Agent was unable to provide the service.", NoService);
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            UpdateCollection updates = new UpdateCollection();
            foreach (XmlElement element in doc.SelectNodes("/Updates/Update"))
            {
                bool installed = Text(element, "IsInstalled") == "1" || Text(element, "IsInstalled").ToLowerInvariant() == "true";
                if (term.Success && installed != (term.Groups[1].Value == "1"))
                {
                    continue;
                }
                StringCollection kbs = new StringCollection();
                foreach (XmlNode kb in element.SelectNodes("KBArticleID"))
                {
                    kbs.Add(kb.InnerText.Trim());
                }
                updates.Add(new Update(Text(element, "Title"), Text(element, "MsrcSeverity"), kbs));
            }
            return new SearchResult(updates);
        }

        private static string Text(XmlElement element, string name)
        {
            XmlNode node = element.SelectSingleNode(name);
            return node != null ? node.InnerText.Trim() : "";
        }
    }

    internal class SearchResult : ISearchResult
    {
        internal SearchResult(UpdateCollection updates)
        {
            Updates = updates;
        }

        public UpdateCollection Updates { get; }
    }

    internal class Update : IUpdate
    {
        internal Update(string title, string msrcSeverity, StringCollection kbArticleIds)
        {
            Title = title;
            MsrcSeverity = msrcSeverity;
            KBArticleIDs = kbArticleIds;
        }

        public string Title { get; }

        public string MsrcSeverity { get; }

        public StringCollection KBArticleIDs { get; }
    }
}
