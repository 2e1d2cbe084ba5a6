/*
 * The HIPAA scan's findings in a Linux or macOS CDF: files with medical terms and mail files.
 * Each is one row of hipaaMedicalFiles / hipaaMailFiles (SqliteHelper.ObjectToDatabase).
 */
namespace NetworkDetectiveHelper.Merger.hipaa
{
    public class HipaaMedicalFile
    {
        public string filename = "";
    }


    public class HipaaMailFile
    {
        public string filename = "";
    }
}
