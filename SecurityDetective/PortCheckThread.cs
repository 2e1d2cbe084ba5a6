/*
 * Worker that takes "port/protocol" entries from TestOutboundPorts one at a time, checks each
 * against the external server and reports the result. It stops when no entries are left, when
 * collection is cancelled or when StopWork is called. A protocol of TCP selects a TCP check; any
 * other value selects UDP.
 */
using System;
using System.Threading;
using System.Timers;
using System.Net.Sockets;

namespace SecurityDetective
{
    public class PortCheckThread
    {
        private int _threadId;
        private string _portToCheck;
        private ManualResetEvent _doneEvent;
        public ManualResetEvent DoneEvent { get { return _doneEvent; } set {_doneEvent = value; } }
        private bool _stopWork = false;
        public Thread mtThread;

        public PortCheckThread(int threadId)
        {
            _threadId = threadId;
            _doneEvent = new ManualResetEvent(false);
        }

        // Loop until work is complete
        public void StartThread()
        {
            // go turns false when GetNextPort yields an empty string, which ends the queue, or
            // when StopWork has been called.
            bool go = true;
            while (true)
            {
                // Stop work if the collection was cancelled
                if (DataCollection.cancelCollection)
                {
                    break;
                }

                // Get next port to check
                TestOutboundPorts.GetNextPort(ref _portToCheck);
                if (_portToCheck != "")
                {
                    DoWork();
                }
                else go = false;

                // The lock guards _stopWork, which StopWork sets from another thread.
                lock (this)
                {
                    if (_stopWork)
                    {
                        go = false;
                    }
                }

                if (!go)
                {
                    break;
                }
                else
                {
                    if (DataCollection.cancelCollection) break;
                    // Pause of 250 ms between ports.
                    Thread.Sleep(250);
                }
            }   
            // Signal the calling thread that we are done
            _doneEvent.Set();
        }


        public void StopWork()
        {
            lock (this)
            {
                _stopWork = true;
            }
        }


        public void DoWork()
        {
            bool success = false;
            string protocol = "";
            int port = 0;
            // Do some work...
            try
            {
                TestOutboundPorts.WriteToLog("Start of Port Check: " + _portToCheck);
                // Spaces are removed first. For example, "443 / TCP" becomes ["443", "TCP"]; an
                // entry without a slash throws on tok[1], and the catch logs it.
                string[] tok = _portToCheck.Replace(" ", string.Empty).Split(new char[] { '/' });
                protocol = tok[1];
                // A port number that does not parse leaves port at 0.
                int.TryParse(tok[0], out port);
                // Lets me cancel a task in progress
                lock (this)
                {
                    // A stop request returns early and skips the status update for this port.
                    if (_stopWork) return;
                }
                if (protocol.ToUpper() == "TCP")
                    success = TestOutboundPorts.CheckTcpPort(DataCollection.externalServer, port, "ack");
                else
                    success = TestOutboundPorts.CheckUdpPort(DataCollection.externalServer, port, "ack");
                lock (this)
                {
                    if (_stopWork) return;
                }
            }
            catch (Exception ex)
            {
                TestOutboundPorts.WriteToLog("PORT CHECK (" + _portToCheck + "): " + ex.ToString());
            }

            TestOutboundPorts.WriteToLog("End of Port Check: " + _portToCheck + " (" + success.ToString() + ")");
            // Also reached after an exception, so a failed check is reported as false.
            TestOutboundPorts.UpdateStatus(port, protocol, success);

            System.GC.Collect();
        }
    }
}
