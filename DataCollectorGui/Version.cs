/*
 * Holds a shared version string and two static flags, both set true.
 */
using System;


namespace DataCollectorGui {
    public static class Version {
        public static String version  = "2.0.1120";
        public static Boolean allowVMware = true;
        public static Boolean allowIdAgent = true;
    }
    
}
