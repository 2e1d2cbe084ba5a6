/*
 * Applies the shared settings from the arguments once, then hands the same arguments to exactly
 * one collection mode chosen by the first matching flag.
 */
using System.Linq;
using DataCollectorGui;
using Utility;


namespace NetworkDetectiveCmdline {
    class Program {
        static void Main(string[] args) {

            // Runs before any branch so every mode starts with these settings already set.
            CollectionManager.SetCommonGlobals(args);

            // Flags are checked in this order, so with both -detector and -pushtool only the
            // detector mode runs.
            if (MyUtility.ArgHave(args, "-getupdates")) {
                CollectionManager.StartGetWindowsUpdates();
            } // Run the Windows Updates collection and exit if -getupdates option is included in the commandline.
            else if (MyUtility.ArgHave(args, "-detector")) {
                CollectionManager.StartCollectionsFromCmdLineForDetector(args);
            } // This is the alternate call for a 'Detector' install.
            else if (MyUtility.ArgHave(args, "-pushtool")) {
                CollectionManager.StartCollectionsFromCmdLineForSpecialCase(args, "pushtool");
            } // This is the push tool run.
            else if (MyUtility.ArgHave(args, "-rdc")) {
                CollectionManager.StartCollectionsFromCmdLineForSpecialCase(args, "rdc");
            } // This is the pull from remote desktop case.
            else {
                CollectionManager.StartCollectionsFromCmdLine(args, false, false);
            }
        }
    }
}
