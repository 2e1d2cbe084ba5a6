/*
 * Gives each tag kind a fixed integer from 0 to 30, with no gaps or repeats. The values are set
 * explicitly, so they do not depend on member order, and the blank lines only group the list
 * without changing any number.
 */
namespace NetworkDetectiveHelper.Util.Appliance
{
	public enum SmartTagType
	{
		OWNER = 0,
		OWNERPC = 1,
		LOCKEDDOWN = 2,
		ITADMIN = 3,
		RESTRICTEDITADMINONLY = 4,
		RESTRICTEDNETWORK = 5,
		ACCOUNTINGUSER = 6,
		ACCOUNTINGCOMPUTER = 7,
		PCICDEAUTHORIZEDUSER = 8,
		PCICDECOMPUTER = 9,
		HIPAAEPHIAUTHORIZEDUSER = 10,
		HIPAAEPHICOMPUTER = 11,
		GUESTWIRELESSNETWORK = 12,
		GUESTNETWORK = 13,
		PRINTER = 14,
		AUTHORIZEDSSID = 15,
		NOINTERNET = 16,
		DMZCOMPUTER = 17,

		VIRTUALMACHINE = 18,
		DATABASESERVER = 19,
		WEBSERVER = 20,
		SINGLEDESKTOPUSER = 21,
		IGNORECOMPUTERCHANGES = 22,
		IGNOREUSERCHANGES = 23,
		IGNORENETWORKCHANGES = 24,
		TRANSIENTPRINTER = 25,

		SENSITIVECOMPUTER = 26,
		SENSITIVEUSER = 27,
		LOCKEDDOWNDNS = 28,
		TRANSIENTCOMPUTER = 29,
		MALICIOUSSOFTWARE = 30,
	}
}
