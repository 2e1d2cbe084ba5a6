/*
 * Records whether Windows reports the machine as online, using the wininet
 * InternetGetConnectedState call, and writes the result into an XML document. GetData stores the
 * result and its flags in static fields that AddXml reads later. If AddXml runs first, it writes
 * False and 0.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Xml;

namespace SecurityDetective
{
	public static class InternetConnection
	{
		static bool isConnected = false;
		static int connectionFlags = 0;
		/// <summary>
		/// These are bit flags that can combine in connectionFlags. For example, 2 | 16 = 18 means
		/// a LAN connection with RAS installed.
		/// </summary>
		public const int INTERNET_CONNECTION_MODEM = 1;
		public const int INTERNET_CONNECTION_LAN = 2;
		public const int INTERNET_CONNECTION_PROXY = 4;
		public const int INTERNET_RAS_INSTALLED = 16;
		public const int INTERNET_CONNECTION_OFFLINE = 32;
		public const int INTERNET_CONNECTION_CONFIGURED = 64;
		[DllImport("wininet.dll", SetLastError = true)]
		private static extern bool InternetGetConnectedState(out Int32 lpdwFlags, Int32 dwReserved);

		public static void GetData() { TestInternetConnection(); }

		private static void TestInternetConnection()
		{
			// The boolean return becomes isConnected, and the out parameter fills connectionFlags
			// with the flag bits.
			isConnected = InternetGetConnectedState(out connectionFlags, 0);
		}

		public static void AddXml(ref XmlDocument xmlDoc, XmlElement parentNode)
		{
			try
			{
				XmlElement internetNode = xmlDoc.CreateElement("internet");
				parentNode.AppendChild(internetNode);
				XmlElement tmpNode1 = xmlDoc.CreateElement("isConnected");
				internetNode.AppendChild(tmpNode1);
				XmlText tmpText1 = xmlDoc.CreateTextNode(isConnected.ToString());
				tmpNode1.AppendChild(tmpText1);
				tmpNode1 = xmlDoc.CreateElement("connectionFlags");
				internetNode.AppendChild(tmpNode1);
				// The flags are written as one decimal integer, such as 18, not split into the
				// named constants.
				tmpText1 = xmlDoc.CreateTextNode(connectionFlags.ToString());
				tmpNode1.AppendChild(tmpText1);
			}
			catch { }
		}

	}
}
