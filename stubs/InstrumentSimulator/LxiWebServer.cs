// Stand-in for a LAN instrument's web server: the home page and the LXI identification document (/lxi/identification) over HTTP.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Threading;

namespace InstrumentSimulator
{
    internal sealed class LxiWebServer
    {
        private readonly TcpListener _listener;
        private readonly string _address;
        private readonly int _scpiPort;

        /// <summary>Serves HTTP at address:port (LAN agents ask port 80); the identification lists the instrument's resources.</summary>
        internal LxiWebServer(IPAddress address, int port, int scpiPort)
        {
            _listener = new TcpListener(address, port);
            _address = address.ToString();
            _scpiPort = scpiPort;
        }

        internal void Start()
        {
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true, Name = "LxiWebServer" }.Start();
        }

        /// <summary>The LXI identification document: the *IDN? identity and the VISA resources the instrument serves.</summary>
        internal static string Identification(string address, int scpiPort)
        {
            string[] idn = ScpiServer.Identity.Split(',');
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                + "<LXIDevice xmlns=\"http://www.lxistandard.org/InstrumentIdentification/1.0\">\n"
                + "  <Manufacturer>" + SecurityElement.Escape(idn[0]) + "</Manufacturer>\n"
                + "  <Model>" + SecurityElement.Escape(idn[1]) + "</Model>\n"
                + "  <SerialNumber>" + SecurityElement.Escape(idn[2]) + "</SerialNumber>\n"
                + "  <FirmwareRevision>" + SecurityElement.Escape(idn[3]) + "</FirmwareRevision>\n"
                + "  <ManufacturerDescription>Simulated LAN instrument</ManufacturerDescription>\n"
                + "  <HomepageURL>http://" + address + "/</HomepageURL>\n"
                + "  <DriverURL>http://" + address + "/</DriverURL>\n"
                + "  <Interface xsi:type=\"NetworkInformation\" InterfaceType=\"LXI\" IPType=\"IPv4\" InterfaceName=\"eth0\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">\n"
                + "    <InstrumentAddressString>TCPIP::" + address + "::inst0::INSTR</InstrumentAddressString>\n"
                + "    <InstrumentAddressString>TCPIP::" + address + "::" + scpiPort + "::SOCKET</InstrumentAddressString>\n"
                + "    <Hostname>" + address + "</Hostname>\n"
                + "    <IPAddress>" + address + "</IPAddress>\n"
                + "    <SubnetMask>255.0.0.0</SubnetMask>\n"
                + "    <MACAddress>00-00-00-00-00-00</MACAddress>\n"
                + "    <Gateway>0.0.0.0</Gateway>\n"
                + "    <DHCPEnabled>false</DHCPEnabled>\n"
                + "    <AutoIPEnabled>false</AutoIPEnabled>\n"
                + "  </Interface>\n"
                + "  <LXIVersion>1.4</LXIVersion>\n"
                + "</LXIDevice>\n";
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (SocketException)
                {
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            using (var reader = new StreamReader(stream, Encoding.ASCII))
            {
                try
                {
                    string[] request = (reader.ReadLine() ?? string.Empty).Split(' ');
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {
                        // headers: not needed
                    }
                    string path = request.Length > 1 ? request[1] : string.Empty;
                    string status = "200 OK", type = "text/html", body;
                    if (path.TrimEnd('/').Equals("/lxi/identification", StringComparison.OrdinalIgnoreCase))
                    {
                        type = "text/xml";
                        body = Identification(_address, _scpiPort);
                    }
                    else if (path == "/")
                    {
                        body = "<html><head><title>" + SecurityElement.Escape(ScpiServer.Identity) + "</title></head><body>Simulated LAN instrument</body></html>";
                    }
                    else
                    {
                        status = "404 Not Found";
                        body = string.Empty;
                    }
                    byte[] content = Encoding.UTF8.GetBytes(body);
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nContent-Type: " + type + "\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(content, 0, content.Length);
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }
    }
}
