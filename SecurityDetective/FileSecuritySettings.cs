/*
 * Plain data records: FileSecuritySettings holds a file name, an exists flag and a list of FileAce
 * entries, each keeping an access rule's type, rights and identity as text.
 */
using System.Collections.Generic;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using Utility;

namespace SecurityDetective
{
    public class FileAce
    {
        public string type = "";
        public string rights = "";
        public string identity = "";
    }

    class FileSecuritySettings
    {
        public string filename = "";
        public bool fileExists = false;
        public List<FileAce> aceList = new List<FileAce>();
    }
}
