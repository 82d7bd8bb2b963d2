/*
 * Wraps one client socket with a line reader and a flushing line writer over the same network
 * stream.
 */
using System.Net.Sockets;
using System.IO;

namespace svcChat
{
    public class Connection
    {
        string nickName;
        Socket socket;
        NetworkStream nw;
        StreamReader sr;
        StreamWriter sw;

        public bool IsConnected
        {
            get { return socket.Connected; }
        }

        public string NickName
        {
            get { return nickName; }
            set { nickName = value; }
        }

        public Connection(Socket _socket)
        {
            socket = _socket;
            nw = new NetworkStream(socket);
            sw = new StreamWriter(nw);
            sr = new StreamReader(nw);
        }

        public void Send(string _msg)
        {
            // Sends come from many clients' receive threads, so the lock keeps lines from
            // interleaving; the "{0}" format prints the message literally even if it contains
            // braces.
            lock (sw)
            {
                sw.WriteLine("{0}", _msg);
                sw.Flush();
            }
        }

        public string ReadLine()
        {
            return sr.ReadLine();
        }

        public void Dispose()
        {
            socket.Close();
        }
    }
}
