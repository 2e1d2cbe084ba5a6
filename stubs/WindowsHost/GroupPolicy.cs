/*
 * Stand-in for the Group Policy Management API (Microsoft.GroupPolicy, from the RSAT). The
 * domain's GPOs are the files WINDOWS_HOST_DIR/gpo/<display name>.html, each the GPO's HTML
 * report. Without that folder the machine is in no domain, and GPDomain's constructor throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using WindowsHost;

namespace Microsoft.GroupPolicy
{
    public enum ReportType
    {
        Xml = 0,
        Html = 1
    }

    public class GPDomain
    {
        private readonly string _folder;

        /// <summary>
        /// The domain of the current machine; throws when the machine is in no domain.
        /// </summary>
        public GPDomain()
        {
            _folder = HostDir.Get("gpo");
            if (_folder == null || !Directory.Exists(_folder))
            {
                throw new InvalidOperationException("The current computer is not joined to a domain, or the domain could not be contacted.");
            }
        }

        public GpoCollection GetAllGpos()
        {
            GpoCollection gpos = new GpoCollection();
            List<string> files = new List<string>(Directory.GetFiles(_folder, "*.html"));
            files.Sort(StringComparer.Ordinal);
            foreach (string file in files)
            {
                gpos.Add(new Gpo(file));
            }
            return gpos;
        }
    }

    public class GpoCollection : List<Gpo>
    {
    }

    public class Gpo
    {
        private readonly string _report;

        internal Gpo(string reportFile)
        {
            _report = reportFile;
            DisplayName = Path.GetFileNameWithoutExtension(reportFile);
            Computer = new ComputerConfiguration();
        }

        public string DisplayName { get; }

        public ComputerConfiguration Computer { get; }

        /// <summary>
        /// The GPO's HTML report; the sample machine has no XML reports.
        /// </summary>
        public string GenerateReport(ReportType reportType)
        {
            if (reportType != ReportType.Html)
            {
                throw new NotSupportedException("Only HTML reports are available for " + DisplayName + ".");
            }
            return File.ReadAllText(_report);
        }
    }

    public class ComputerConfiguration
    {
        internal ComputerConfiguration()
        {
            Policy = new ComputerPolicySettings();
        }

        public ComputerPolicySettings Policy { get; }
    }

    public class ComputerPolicySettings
    {
        internal ComputerPolicySettings()
        {
        }

        /// <summary>
        /// The GPO's registry-based policy; the collector only asks for it, it reads nothing from it.
        /// </summary>
        public RegistryPolicy GetRegistry(bool readOnly)
        {
            return new RegistryPolicy();
        }
    }

    public class RegistryPolicy
    {
        internal RegistryPolicy()
        {
        }
    }
}
