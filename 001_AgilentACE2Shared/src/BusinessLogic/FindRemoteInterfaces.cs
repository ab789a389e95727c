using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.Net.NetworkInformation;
using System.IO.Ports;
using Agilent.ACE2.Shared.Interface_Definitions;
using Connectivity.CommonOsAbstractions;
using Agilent.TMFramework.Connectivity.IOServer;
using Agilent.ACE2.Shared.Discovery;

using Agilent.USF.TDD.CommonUtilities;
using Agilent.USF.TDD.CoreServerFramework;
using Agilent.USF.TDD.CoreServerFramework.CoreServerComponents;

using Agilent.ACE2.CommonUtilities;
using Agilent.ACE2.CommonUtilities.AceConfigSettings_Definitions;
using Agilent.TMFramework.Connectivity;
using Agilent.ACE2.Shared.Utilities;

namespace Agilent.ACE2.Shared.BusinessLogic
{
// This class contains all of the details used to find remote resources.
public class FindRemoteInterfaces : IFindRemoteInterfaces
{
    private IPAddressEX[] m_vxi11Array;                    // Servers found by the VXI-11 broadcast
    private IPAddressEX[] m_siclLanArray;                  // Servers found by the SICL-LAN broadcast
    private IIORemoteClientFactory IoRemoteClientFactory { get; set; }

    #region MEMBER_VARIABLES

    // max nbr of possible GPIB interfaces to the Server.
    private int m_maxGpibNbr = 7;
    // max nbr of possible Serial interfaces to the Server.
    private int m_maxSerialNbr = 4;
    // max nbr of possible USB interfaces to the Server.
    private int m_maxUsbNbr = 3;

    IAceLog m_log;

    // This is a list of IP address that should be ignored when looking for remote names.
    // Generally, machines with annoying firewalls will accept every request.  
    private IPAddressEX[] m_acceptsAllRemoteNamesArray = new IPAddressEX[0];
    private object m_acceptsAllRemoteNamesLock = new object();

    // These servers are known NOT to respond.
    private ArrayList m_nonResponsiveArrayList = new ArrayList();

    // These servers should not be investigated. The reserved IPv4 address is added as an
    // exclusion before a search occurs.
    private string[] m_excludeList = new string[0];

    // List of discovered Interfaces.
    private List<RemoteInfo> m_interfaces = new List<RemoteInfo>();
    private TimeSpan m_NonResponsiveHostTimeout = new TimeSpan(0, 0, 5);  // Default timeout is 5 second.

    // Indicates if more than one DiscoverServers() request is pending
    private object m_inProgress = new object();

    private string m_localSiclLanName;

    #endregion

    public FindRemoteInterfaces(IAceLog log, IIORemoteClientFactory ioRemoteClientFactory)
    {
        m_log = log;
        this.IoRemoteClientFactory = ioRemoteClientFactory;
    }

    // This flag indicates that the find should be cancelled
    private bool m_cancelDiscovery;

    public void CancelFind()
    {
        m_cancelDiscovery = true;
    }

    private Action<RemoteInfo> m_ProgressCallback;
    // The collection of servers we want to consider is loaded upon entry into
    // the discovery routine. This is done in order to guarantee that only a
    // well-defined set of servers and interfaces is considered.
    public List<RemoteInfo> DiscoverServers( VisaInterfaceType interfaceType, string _localSiclLanName, Action<RemoteInfo> progressCallback)
    {
        if (!Monitor.TryEnter(m_inProgress))
            return new List<RemoteInfo>();


        SetServerExcludeList();
        this.m_ProgressCallback = progressCallback;
        m_interfaces.Clear();
        m_nonResponsiveArrayList.Clear();
        m_localSiclLanName = _localSiclLanName;
        m_cancelDiscovery = false;

        try
        {

            // Get broadcast messages
            m_vxi11Array = GetServerList.GetLocalServers(IPAddressEX.LanProtocolEnum.Vxi11, 500);
            m_Info = new RemoteInfo("Retrieved VXI-11 server list", "", "", "");
            progressCallback(m_Info);

            m_siclLanArray = GetServerList.GetLocalServers(IPAddressEX.LanProtocolEnum.SiclLan, 500);
            m_Info = new RemoteInfo("Retrieved SICL-LAN server list", "", "", "");
            progressCallback(m_Info);


            IPAddressEX[] hostArray = null;
            if (m_siclLanArray != null && m_vxi11Array != null)
            {
                // Merge broadcast messages into one list
                IPAddressEX[] tempArray = new IPAddressEX[m_vxi11Array.Length + m_siclLanArray.Length];
                for (int i = 0; i < m_vxi11Array.Length; i++)
                {
                    tempArray[i] = (IPAddressEX)m_vxi11Array[i];
                }
                int nbrIps = m_vxi11Array.Length;
                for (int j = 0; j < m_siclLanArray.Length; j++)
                {
                    Boolean found = false;
                    for (int k = 0; k < m_vxi11Array.Length; k++)
                    {
                        if (tempArray[k].IpAddressString == m_siclLanArray[j].IpAddressString)
                        {
                            found = true;    // This machine was also in the other list
                            // This is used so that the GP-IB-over-LAN implementation can avoid
                            // trying invalid remote names. 
                            tempArray[k].Protocol = IPAddressEX.LanProtocolEnum.Both;
                            break;
                        }
                    }
                    if (!found)
                    {
                        tempArray[nbrIps++] = m_siclLanArray[j];
                    }
                }
                hostArray = new IPAddressEX[nbrIps];
                for (Int32 i = 0; i < hostArray.Length; i++)
                {
                    hostArray[i] = tempArray[i];
                }
            }
            else
            {
                if (m_siclLanArray == null)
                {
                    hostArray = m_vxi11Array;
                }

                if (m_vxi11Array == null)
                {
                    hostArray = m_siclLanArray ?? new IPAddressEX[0];
                }
            }
            Array.Sort(hostArray);

            // Now find out the computer names
            for(Int32 i=0; i<hostArray.Length;i++)
            {
                StringBuilder stringBuilder = new StringBuilder();
                if (m_cancelDiscovery)
                {
                    throw new CancelException();
                }
                stringBuilder.AppendFormat("Finding Hostnames: {0} -> ", ((IPAddressEX)(hostArray[i])).IpAddress.ToString());
                m_Info = new RemoteInfo(stringBuilder.ToString(), "", "", "");
                progressCallback(m_Info);

                hostArray[i].LookupHostname();
                stringBuilder.AppendFormat("{0}", (hostArray[i].Hostname == string.Empty) ? "Unknown" : hostArray[i].Hostname);
                m_Info = new RemoteInfo(stringBuilder.ToString(), "", "", "");
                progressCallback(m_Info);

                Thread.Sleep(100);
            }
            VisaInterfaceType type = interfaceType;
            switch (type)
            {
                case VisaInterfaceType.Serial:
                    GetServersSerial(m_interfaces, hostArray);
                    break;
                case VisaInterfaceType.Gpib:
                    GetServersGpib(m_interfaces, hostArray);
                    break;
                case VisaInterfaceType.Usb:
                    GetServersUsb(m_interfaces, hostArray);
                    break;
                default:
                    if (m_log != null)
                    {
                        this.m_log.Message(string.Format("{0}: Unrecognized VisaInterfaceType {1}",
                            Shared.Utilities.LogUtils.MethodName(this),
                             ((VisaInterfaceType)type).ToString()));
                    }
                    break;

            }
        }
        catch (CancelException)
        {
            var info = new RemoteInfo("Find Cancelled", "", "", "");

            progressCallback(info);

        }
        finally
        {
            Monitor.Exit(m_inProgress);
        }

        return m_interfaces;

    }

    private void SetServerExcludeList()
    {
        if (m_excludeList.Length == 0)
        {
            this.m_excludeList = new string[1];
            // Add the exclude envs
            this.m_excludeList[0] = IPAddressEX.ReservedV4IpAddressString;
        }
    }

    // This routine finds the hosts that are capable of serving up GPIB interfaces.
    // It adds any host-specific information to the RemoteInfo list passed to it and then calls the
    // CreateIoDevicesForServerInformation() routine in order to insert the remote instrument names
    // into the RemoteInfo list.
    private List<RemoteInfo> GetServersGpib(List<RemoteInfo> list, IPAddressEX[] hostArray)
    {
        // make list of names
        String[] remoteNameArray = GetListGpib();

        CreateIoDevicesForServerInformation(hostArray, remoteNameArray, list);

        return list;
    }

    // This routine finds the hosts that are capable of serving up USB interfaces.
    // It adds any host-specific information to the RemoteInfo list passed to it and then calls the
    // CreateIoDevicesForServerInformation() routine in order to insert the remote instrument names
    // into the RemoteInfo list.
    private List<RemoteInfo> GetServersUsb(List<RemoteInfo> list, IPAddressEX[] hostArray)
    {
        // make list of names
        String[] remoteNameArray = GetListUsb();

        CreateIoDevicesForServerInformation(hostArray, remoteNameArray, list);

        return list;
    }

    // This routine finds the hosts that are capable of serving up SERIAL interfaces.
    // It adds any host-specific information to the RemoteInfo list passed to it and then calls the
    // CreateIoDevicesForServerInformation() routine in order to insert the remote instrument names
    // into the RemoteInfo list.
    public List<RemoteInfo> GetServersSerial(List<RemoteInfo> list, IPAddressEX[] hostArray)
    {
        // make list of names
        String[] remoteNameArray = GetListSerial();

        CreateIoDevicesForServerInformation(hostArray, remoteNameArray, list);

        return list;
    }
    // This routine takes the server information gathered in the previous step and creates 
    // RemoteInfo entries.  It also insepcts the hosts in order to find the one that "accept
    // all" remote name and disqualifies them.   
    private void CreateIoDevicesForServerInformation(
            IPAddressEX[] hostArray,
            String[] remoteInstrNames,
            List<RemoteInfo> list)
    {
        RemoteInfo info = new RemoteInfo("Checking for overly-agreeable hosts", "", "", "");
        m_ProgressCallback(info);

        CheckForHostsThatAcceptAnyRemoteName(hostArray);
        for (int i = 0;
                i < remoteInstrNames.Length;
                i++)
        {
            if (m_cancelDiscovery)
            {
                throw new CancelException();
            }

            IPAddressEX[] remoteNameArray =
                GetHostsPerRemoteNameAsync(hostArray, remoteInstrNames[i]);
            foreach (IPAddressEX remoteIP in remoteNameArray)
            {
                if (HostDoesNotAcceptAnyRemoteName(remoteIP))
                {
                    RemoteInfo ioDevice = new RemoteInfo(remoteIP.IpAddress.ToString(), remoteIP.Hostname,
                                                remoteInstrNames[i]);
                    list.Add(ioDevice);
                }
            }
        }
    }

    // This routine takes a list of hosts and a particular remote name and tries that name
    // on all of the hosts.  It returns a list of hosts that *respond* to the remote name. 
    private IPAddressEX[] GetHostsPerRemoteNameAsync(
            IPAddressEX[] serverList,
            String remoteName)
    {
        IPAddressEX[] fullListArray;
        fullListArray = new IPAddressEX[0];

        // Create a list of the IP Addresses that we are going to exclude for this 
        //  remote name.
        ArrayList tmpServerExcludedList = new ArrayList();


        for (int i = 0; i < serverList.Length; i++)
        {
            if (!IsServerExcluded(serverList[i]))
            {
                tmpServerExcludedList.Add(serverList[i]);
            }
        }
        // Create an array from the temporary list.
        IPAddressEX[] tmpServerListArray = (IPAddressEX[])tmpServerExcludedList.ToArray(
                                                            (typeof(IPAddressEX)));

        ArrayList positiveResponseArray = new ArrayList();

        // This routine continues waiting until all host queries are completed or until
        //  the HostTimeout has expired.  In the event that the HostTimeout expires the
        //  unanswered queries are registered and will not be queried for the next 
        //  remote server name.
        ICollection<RemoteNameRespondsAsyncInfo> rNamesAsyncDelegateList = new List<RemoteNameRespondsAsyncInfo>();

        foreach (IPAddressEX serverIp in tmpServerListArray)
        {
            if (m_cancelDiscovery)
            {
                throw new CancelException();
            }

            string message = string.Format("Testing {0} on {1}",
                                remoteName,
                                (serverIp.Hostname == string.Empty) ? serverIp.IpAddress.ToString() : serverIp.Hostname);
            RemoteInfo info = new RemoteInfo(message, "", "", "");
            m_ProgressCallback(info);
            // Issue the remote name request to the found hosts
            RemoteNameRespondsDelegate remoteNameRespondsAsync = new RemoteNameRespondsDelegate(RemoteNameResponds);
            IAsyncResult asyncResult = remoteNameRespondsAsync.BeginInvoke(serverIp, remoteName, null, null);

            RemoteNameRespondsAsyncInfo entry = new RemoteNameRespondsAsyncInfo(remoteNameRespondsAsync, asyncResult, serverIp); ;
            rNamesAsyncDelegateList.Add(entry);
            Thread.Sleep(100);
        }

        // Harvest results until all queries are responded to or the HostTimeout has expired.
        DateTime startTime;
        startTime = DateTime.Now;
        bool timeoutExpired = false;
        bool goRemote = true;
        int count = 0;


        while (!m_cancelDiscovery)
        {
            RemoteNameRespondsAsyncInfo foundCompleteItem = null;
            foreach (var remoteName1 in rNamesAsyncDelegateList)
            {
                foundCompleteItem = remoteName1;
                if (remoteName1.asyncResult.IsCompleted)
                {
                    Boolean remoteNameResponded;

                    remoteNameResponded = remoteName1.remoteNameRespondsAsync.EndInvoke(remoteName1.asyncResult);
                    if (remoteNameResponded)
                    {
                        positiveResponseArray.Add(remoteName1.ipAddressEX);
                    }
                    rNamesAsyncDelegateList.Remove(remoteName1);
                    count = 0;
                    goRemote = true;
                    startTime = DateTime.Now;
                    break;
                }
            }

            if (rNamesAsyncDelegateList.Count == 0)
            {
                // All queries received a response...
                break;
            }

            // Indicate debug ticker (diagnostic purposes only)
            count++;

            Thread.Sleep(100);

            // Determine if we need to quit becuase the HostTimeout has expired
            var agedTime = DateTime.Now - startTime;
            if (agedTime > this.m_NonResponsiveHostTimeout)
            {
                // HostTimeout expired
                timeoutExpired = true;
                break;
            }
        }


        if (timeoutExpired || m_cancelDiscovery)
        {
            if (timeoutExpired)
            {
                // Add all remaining hosts to the not-responsive list
                if (m_log != null)
                {
                    m_log.Message(string.Format("{0}: Timeout while checking {1}",
                        Shared.Utilities.LogUtils.MethodName(this), remoteName));
                }
                foreach (var remoteName1 in rNamesAsyncDelegateList)
                {
                    m_nonResponsiveArrayList.Add(remoteName1.ipAddressEX.IpAddressString);
                }
            }
            else
            {
                if (m_log != null)
                {
                    m_log.Message(string.Format("{0}: Discovery canceled by user:", Shared.Utilities.LogUtils.MethodName(this)));
                }
                throw new CancelException();
            }
            if (m_log != null)
            {
                m_log.Indent();

                foreach (var remoteName1 in rNamesAsyncDelegateList)
                {
                    m_log.Message(remoteName1.ipAddressEX.LanName,
                        String.Format("{0} skipped on ", remoteName));
                }
                m_log.Unindent();
            }
        }

        // Report the positive responses back to the caller
        fullListArray = (IPAddressEX[])positiveResponseArray.ToArray((typeof(IPAddressEX)));

        return fullListArray;
    }



    // This method return true if the host passed into the method is in the exclusion list.
    private Boolean IsServerExcluded(IPAddressEX ipAddressEx)
    {
        Boolean retVal = false;
        // Does the host appear on the exclude list or the NOT-RESPONDED list?
        string ipAddressString = ipAddressEx.IpAddressString;
        for (int x = 0; x < (this.m_excludeList.Length); x++)
        {
            if (this.m_excludeList[x] == ipAddressString)
            {
                retVal = true;
                break;
            }
        }

        if (retVal == false)
        {
            foreach (var entry in (string[])m_nonResponsiveArrayList.ToArray(typeof(string)))
            {
                if (entry == ipAddressString)
                {
                    retVal = true;
                    break;
                }
            }
        }
        return retVal;
    }

    // The remote name array is the list of names that must respond in order to add a host
    // to the list of hosts.  They are used in the discovery protocol when trying to
    // find GPIB, Serial and USB interfaces through the LAN.  Even though the IO sofrware
    // is designed to picke up multiple remote names in one discovery pass, it is best not 
    // to do so.  This is because is some hosts respond when they should n0t and the default
    // behavior of the instrument server is to make connections with all interfaces when a
    // remote name is detected.
    public String[] GetListGpib()
    {
        int maxNbr = 3; // For the SICL-LAN protocol, gpib must appear FIRST.                            
        string[] remoteNameArray = new string[m_maxGpibNbr];

        for (int i = 0; i <= maxNbr; i++)
        {
            remoteNameArray[i] = string.Format("gpib{0}", i.ToString());
        }

        remoteNameArray[maxNbr + 1] = "hpib";
        remoteNameArray[maxNbr + 2] = "hpib7";
        remoteNameArray[maxNbr + 3] = "hpib8";


        return remoteNameArray;
    }

    public String[] GetListUsb()
    {
        int maxNbr = this.m_maxUsbNbr;
        string[] remoteNameArray = new string[maxNbr + 1];

        for (int i = 0; i <= maxNbr; i++)
        {
            remoteNameArray[i] = string.Format("usb{0}", i.ToString());
        }
        return remoteNameArray;
    }

    public String[] GetListSerial()
    {
        int maxNbr = this.m_maxSerialNbr;
        string[] remoteNameArray = new string[maxNbr];
        for (int i = 0; i < maxNbr; i++)
        {
            remoteNameArray[i] = string.Format("COM{0}", (i + 1).ToString());
        }
        return remoteNameArray;
    }

    // m_acceptsAllRemoteNamesArray is an array of IPAddressEX which are known to have an issue.
    // We want to eleminate these machines from any additional queiries so the following 
    // routine is used to send a made-up remote name to all
    // servers and see which ones respond.
    private void CheckForHostsThatAcceptAnyRemoteName(IPAddressEX[] hostArray)
    {

        bool lockTaken = false;

        try
        {
            Monitor.Enter(m_acceptsAllRemoteNamesLock, ref lockTaken);

            m_acceptsAllRemoteNamesArray = GetHostsPerRemoteNameAsync(hostArray, "RemoteName");
        }
        finally
        {
            if (lockTaken) Monitor.Exit(m_acceptsAllRemoteNamesLock);
        }
    }

    // This method returns false if the IPAddressEX was in the list of machines which respond to
    // all possible remote names.
    private Boolean HostDoesNotAcceptAnyRemoteName(IPAddressEX host)
    {
        Boolean value = true;

        foreach (IPAddressEX entry in m_acceptsAllRemoteNamesArray)
        {
            if (entry == host)
            {
                value = false;
                break;
            }
        }
        return value;
    }

    // This delegate is used to perform the remote name discovery for a host asynchronously.
    private delegate Boolean RemoteNameRespondsDelegate(IPAddressEX server, string remoteName);

    // This class contains all of the stuff that the discovery routine needs to handle the async
    // call to find out which machines respond to a given remote name discovery request.  
    private class RemoteNameRespondsStateInfo
    {
        public RemoteNameRespondsStateInfo(IPAddressEX server, string remoteName)
        {
            this.Server = server;
            this.RemoteName = remoteName;
        }
        public IPAddressEX Server { get; protected set; }
        public string RemoteName { get; protected set; }
    }

    private class RemoteNameRespondsAsyncInfo
    {
        public RemoteNameRespondsAsyncInfo(
            RemoteNameRespondsDelegate h,
            IAsyncResult a,
            IPAddressEX i)
        {
            this.remoteNameRespondsAsync = h;
            this.asyncResult = a;
            this.ipAddressEX = i;
        }
        public RemoteNameRespondsDelegate remoteNameRespondsAsync;
        public IAsyncResult asyncResult;
        public IPAddressEX ipAddressEX;
    }

    private Boolean RemoteNameResponds(IPAddressEX host, string remoteName)
    {
        Boolean ret = false;

        string devName = String.Format("{0}[{1}]:{2}", m_localSiclLanName, host.IpAddressString, remoteName);
        IIORemoteClient client = IoRemoteClientFactory.GetRemoteAgilentVisaClient();
        if (client == null)
            return ret;


        int rc = ((ISiclIo)client).SiclOpen(devName);

        if (rc != 0)
        {
            client.SiclClose(rc);
            ret = true;
        }

        IoRemoteClientFactory.UngetRemoteClient(client);
        return ret;
    }

    private RemoteInfo m_Info;

    // This exception is thrown to indicate that the method should abort.
    class CancelException : Exception
    {
        public CancelException() { }
        public CancelException(string msg) : base(msg) { }
        public CancelException(string msg, Exception inner) : base(msg, inner) { }

    }


}
}
