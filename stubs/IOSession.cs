// Replacement for the Agilent ETMS driver's IO session (no registry serves it): a SCPI session over a raw TCP
// socket, addressed as the VISA socket resource TCPIP0::<host>::<port>::SOCKET.
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Agilent.Etms.Drivers.Interfaces
{
    public class IOSession
    {
        internal TcpClient Client;
        internal StreamReader Reader;

        public IOSession(string address)
        {
            DeviceAddress = address;
        }

        public string DeviceAddress { get; set; }

        public bool Connected
        {
            get { return Client != null && Client.Connected; }
        }

        public void Connect()
        {
            string[] parts = DeviceAddress.Split("::");
            Client = new TcpClient(parts[1], int.Parse(parts[2]));
            Reader = new StreamReader(Client.GetStream(), Encoding.ASCII);
        }

        public void Disconnect()
        {
            Client.Close();
        }
    }

    public class DirectIOCommands
    {
        private readonly IOSession session;

        internal DirectIOCommands(IOSession session)
        {
            this.session = session;
        }

        public int TimeOutmSec { get; set; }

        public void WriteDevice(string command)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\n");
            session.Client.GetStream().Write(bytes, 0, bytes.Length);
        }

        // Reads one reply line without its newline; throws an IOException when TimeOutmSec passes with no reply.
        public void ReadDevice(ref string reply)
        {
            session.Client.ReceiveTimeout = TimeOutmSec;
            reply = session.Reader.ReadLine();
        }

        // Drops the replies that have arrived and are not yet read.
        public void Clear()
        {
            session.Reader.DiscardBufferedData();
            while (session.Client.Available > 0)
                session.Client.GetStream().Read(new byte[session.Client.Available]);
        }
    }

    public interface IMXASpectrumAnalyzer
    {
        DirectIOCommands DirectIOCommands { get; }
    }
}

namespace Agilent.Etms.Drivers
{
    public class MXASpectrumAnalyzer : Interfaces.IMXASpectrumAnalyzer
    {
        public MXASpectrumAnalyzer(Interfaces.IOSession session)
        {
            DirectIOCommands = new Interfaces.DirectIOCommands(session);
        }

        public Interfaces.DirectIOCommands DirectIOCommands { get; }
    }
}
