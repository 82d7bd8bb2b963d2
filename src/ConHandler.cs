/*
 * Accepts TCP chat clients and relays a line-based protocol among them. The constructor starts
 * listening and launches a thread that accepts sockets, wraps each in a Connection, adds it to a
 * synchronized list and runs Recieve for it on a pool thread. Recieve reads lines and hands each
 * to DataHandler, which dispatches on the first space-separated token: #NICK# or #JOIN# set a
 * unique nickname, #MSG# broadcasts, #BYE# drops the client. After a nickname change or a
 * departure, the comma-separated list of connected nicknames is pushed to every client.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace svcChat
{
    public class ConHandler
    {
        private int port;
        private TcpListener tcpListener;
        private ArrayList connections;
        private Logger log;
        public Thread awaiting;

        public Logger Log
        {
            get { return log; }
            set { log = value; }
        }

        public ConHandler(int _port)
        {
            port = _port;
            tcpListener = new TcpListener(port);
            tcpListener.Start();
            // Synchronized so the accept thread and every receive thread can add, remove and read
            // concurrently; the loops below iterate over ToArray snapshots.
            connections = ArrayList.Synchronized(new ArrayList());
            ThreadStart ts = new ThreadStart(AcceptingSockets);
            awaiting = new Thread(ts);
            awaiting.Start();
        }

        #region GENERIC FUNCTIONS

        private void SendMessage(string _msg, Connection _con)
        {
            if (log != null)
            {
                log.WriteLine("SENDING MESSAGE TO " + _con.NickName);
                log.WriteLine(_msg);
            }

            try
            {
                if (_con.IsConnected)
                    _con.Send(_msg);

            }
            catch (Exception ex)
            {
                if (log != null) log.WriteLine("ERROR: " + ex.Message);
            }
        }

        private void SendMsgToEveryBody(string _msg, string _nickNameSource)
        {
            // Every #MSG# marker is stripped before the prefix is added; for "#MSG# hi" from bob
            // the result is "#MSG# bob:   hi".
            _msg = _msg.Replace("#MSG#", string.Empty);
            _msg = string.Format("{0} {1} {2}", "#MSG#", _nickNameSource + ": ", _msg);

            foreach (Connection con in connections.ToArray())
                SendMessage(_msg, con);
        }

        public void Bye()
        {
            foreach (Connection con in connections.ToArray())
                SendMessage("#BYE# " + con.NickName, con);
        }
        #endregion

        #region CONNECTION FUNCTIONS

        // RECEIVES SOCKET CONNECTION AND ADDS THE CONNECTION
        // TO THE CONNECTION LIST.

        private void AcceptingSockets()
        {
            try
            {
                while (true)
                {
                    // Blocks until a client connects; when the listener is stopped or the thread
                    // aborted, the exception ends the loop and the thread.
                    Socket s = tcpListener.AcceptSocket();
                    Connection con = new Connection(s);
                    connections.Add(con);

                    ListenDelegate ld = new ListenDelegate(Recieve);
                    AsyncCallback cback = new AsyncCallback(ListenCallBack);

                    // Recieve runs on a thread pool thread, so this loop returns to accepting at
                    // once; ListenCallBack fires when that client's receive loop ends.
                    ld.BeginInvoke(con, cback, null);
                }
            }
            catch
            { }
        }

        // EACH CONNECTION RUNS THIS FUNCTION TO LISTEN TO MESSAGES
        // FROM ITS USER.

        private void Recieve(Connection _con)
        {
            while (_con.IsConnected)
            {
                try
                {
                    string line = _con.ReadLine();

                    // ReadLine returns null when the client closes its side, so the socket is
                    // closed and the loop left.
                    if (line == null)
                    {
                        _con.Dispose();
                        break;
                    }

                    DataHandler(line, ref _con);

                    if (log != null) log.WriteLine(_con.NickName + ": " + line);
                }
                catch (Exception ex)
                {
                    if (log != null) log.WriteLine("ERROR: " + ex.Message);
                }

            }

            // After #BYE#, DataHandler has already removed the connection; RemoveConnection checks
            // membership first, so a second call does nothing.
            RemoveConnection(_con);
        }

        private void ListenCallBack(IAsyncResult _result)
        {
            if (_result.IsCompleted)
            {
                if (log != null) log.WriteLine("CLOSING CONNECTION");
            }
        }

        private void DataHandler(string _data, ref Connection _con)
        {
            string[] arrOfData = _data.Split(' ');

            if (arrOfData.Length > 0)
            {
                switch (arrOfData[0])
                {
                    case "#NICK#":
                    case "#JOIN#":

                        string nickName = arrOfData[1];

                        // Holding the list's SyncRoot makes the uniqueness check and the rename
                        // one step, so two clients asking for the same nickname at once cannot
                        // both get it; the list's own operations take the same lock, which is
                        // reentrant.
                        lock (connections.SyncRoot)
                        {
                            // A taken nickname is refused with #NOTNICKNAME# and the client keeps
                            // its old one.
                            if (ExistsNickname(nickName))
                                SendMessage("#NOTNICKNAME# " + nickName, _con);
                            else
                            {
                                AddOrChangeNick(nickName, ref _con);
                                SendUserListToEveryBody();
                            }
                        }

                        break;
                    case "#MSG#":
                        SendMsgToEveryBody(_data, _con.NickName);
                        break;
                    case "#BYE#":
                        _con.Dispose();
                        RemoveConnection(_con);
                        SendUserListToEveryBody();
                        break;
                }
            }
        }

        #endregion

        #region DATA HANDLING FUNCTIONS

        private void AddOrChangeNick(string _nickName, ref Connection _con)
        {
            int count = 0;
            Connection tempCon = null;

            // Connection does not override Equals, so the match is by reference; the loop stops
            // after the first match, and a connection no longer in the list is not renamed.
            while (count < connections.Count && tempCon == null)
            {
                if (object.Equals(connections[count], _con))
                {
                    _con.NickName = _nickName;
                    connections[count] = _con;
                    tempCon = _con;
                }

                count++;
            }
        }

        private string GetCurrentUserList()
        {
            string _msg = null;

            // Only connected clients are listed; with none, the method returns null and the
            // #USERLIST# message carries nothing after the space.
            foreach (Connection con in connections.ToArray())
            {
                if (con.IsConnected)
                {
                    if (_msg == null)
                        _msg = con.NickName;
                    else
                        _msg = _msg + "," + con.NickName;
                }
            }

            return _msg;
        }

        private void SendUserListToEveryBody()
        {
            try
            {
                foreach (Connection con in connections.ToArray())
                    SendMessage("#USERLIST# " + GetCurrentUserList(), con);
            }
            catch (Exception ex)
            {
                if (log != null) log.WriteLine("ERROR: " + ex.Message);
            }
        }

        private bool ExistsNickname(string _nickName)
        {
            Connection con;
            bool flag = false;
            int count = 0;

            while (!flag && count < connections.Count)
            {
                con = (Connection)connections[count];

                // Disconnected entries still in the list do not reserve their nickname.
                if (con.IsConnected && con.NickName == _nickName)
                    flag = true;

                count++;
            }

            return flag;
        }

        #endregion

        #region HOUSEKEEPING

        private void RemoveConnection(Connection _con)
        {
            if (connections.Contains(_con))
                connections.Remove(_con);
        }

        public void Dispose()
        {
            // Ends the accept thread; OnStop calls this only while the thread is alive.
            awaiting.Abort();
        }

        public void Stop()
        {
            tcpListener.Stop();
        }

        private delegate void ListenDelegate(Connection con);

        #endregion
    }
}
