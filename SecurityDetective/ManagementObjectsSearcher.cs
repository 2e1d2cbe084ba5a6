/*
 * Declares a class whose only member is an empty parameterless constructor.
 */
using System.Data.SqlClient;
using System.Windows;
using System.Security;
using System.Management;

namespace SecurityDetective
{
    class ManagementObjectsSearcher
    {
        public ManagementObjectsSearcher() { }
    }
}
