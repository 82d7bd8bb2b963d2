/*
 * TESTS A LINE-BASED TCP CHAT SERVER BY RUNNING svcChat.exe UNDER mono-service IN A TEMPORARY
 * FOLDER AND TALKING TO IT OVER LOOPBACK SOCKETS. Service OWNS THE PROCESS AND ITS FOLDER, CONFIG
 * AND LOG. Start, Stop AND End MUST PAIR UP, BECAUSE End CLEARS THE HELD PROCESS SO THAT Start CAN
 * LAUNCH A NEW ONE. Client WRAPS ONE CONNECTION THAT SENDS AND READS "\n"-ENDED LINES. THE TESTS
 * SEND #JOIN#, #NICK#, #MSG# AND #BYE# AND CHECK THE REPLIES, THE BROADCAST USER LISTS AND THE LOG
 * LINES.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace svcChat.Tests
{
    public class ChatTests
    {
        #region JOBS

        [Fact]
        public void JoinAndNickSendUserListToEveryBody()
        {
            using (Service svc = new Service())
            using (Client alice = svc.Connect())
            {
                alice.Send("#JOIN# alice");
                Assert.Equal("#USERLIST# alice", alice.Read());

                using (Client bob = svc.Connect())
                {
                    // A TAKEN NICK GETS #NOTNICKNAME# AND LEAVES THE CONNECTION OPEN, SO BOB CAN
                    // TRY AGAIN WITH #NICK#.
                    bob.Send("#JOIN# alice");
                    Assert.Equal("#NOTNICKNAME# alice", bob.Read());

                    bob.Send("#NICK# bob");
                    Assert.Equal("#USERLIST# alice,bob", bob.Read());
                    // ALICE ALSO GETS THE NEW LIST, SO THE LIST GOES TO EVERY CONNECTED CLIENT, IN
                    // JOIN ORDER.
                    Assert.Equal("#USERLIST# alice,bob", alice.Read());
                }
            }
        }

        [Fact]
        public void MsgReachesEveryBody()
        {
            using (Service svc = new Service())
            using (Client alice = svc.Join("alice"))
            using (Client bob = svc.Join("bob"))
            {
                // Join HAS READ EACH CLIENT'S OWN FIRST LIST, BUT ALICE STILL HOLDS THE LIST SENT
                // WHEN BOB JOINED. IT MUST BE READ BEFORE THE MESSAGE.
                Assert.Equal("#USERLIST# alice,bob", alice.Read());

                alice.Send("#MSG# hello there");
                // THE PATTERN ALLOWS ONE OR MORE SPACES AFTER THE COLON.
                Assert.Matches("^#MSG# alice: +hello there$", alice.Read());
                Assert.Matches("^#MSG# alice: +hello there$", bob.Read());
            }
        }

        // EVERY MESSAGE OF ALICE REACHES BOB WHILE OTHER CLIENTS JOIN
        // AND LEAVE ON THEIR OWN THREADS.

        [Fact]
        public void MsgReachesEveryBodyWhileOthersJoinAndLeave()
        {
            using (Service svc = new Service())
            using (Client alice = svc.Join("alice"))
            using (Client bob = svc.Join("bob"))
            {
                // 300 SHORT-LIVED CLIENTS EACH SEND THEIR JOIN AND BYE IN ONE WRITE. THE "\n"
                // SPLITS THIS INTO TWO LINES FOR THE SERVER.
                Thread comings = new Thread(() =>
                {
                    for (int i = 0; i < 300; i++)
                        using (Client carol = svc.Connect())
                            carol.Send("#JOIN# carol" + i + "\n#BYE#");
                });
                comings.Start();

                for (int i = 0; i < 300; i++)
                    alice.Send("#MSG# " + i);
                // "end" IS SENT ONLY AFTER EVERY OTHER CLIENT HAS LEFT. IT MARKS WHERE BOB STOPS
                // READING.
                comings.Join();
                alice.Send("#MSG# end");

                int count = 0;
                // USER LISTS FROM THE COMINGS AND GOINGS ARE SKIPPED. IF "end" NEVER CAME, THE
                // FIVE-SECOND READ TIMEOUT WOULD END THE TEST WITH AN EXCEPTION INSTEAD OF HANGING
                // IT.
                for (string line = bob.Read(); !line.EndsWith(" end"); line = bob.Read())
                    if (line.StartsWith("#MSG# ")) count++;
                Assert.Equal(300, count);
            }
        }

        [Fact]
        public void ByeClosesTheClientAndSendsTheNewList()
        {
            using (Service svc = new Service())
            using (Client alice = svc.Join("alice"))
            using (Client bob = svc.Join("bob"))
            {
                Assert.Equal("#USERLIST# alice,bob", alice.Read());

                bob.Send("#BYE#");
                // NULL IS THE END OF THE STREAM, SO THE SERVER HAS CLOSED BOB'S CONNECTION.
                Assert.Null(bob.Read());
                Assert.Equal("#USERLIST# alice", alice.Read());
            }
        }

        // STARTS AND STOPS THE SERVICE TWICE: EACH RUN IS ADDED
        // WHOLE TO THE END OF THE LOG.

        [Fact]
        public void StopSaysByeAndTheLogKeepsEveryRun()
        {
            using (Service svc = new Service())
            {
                foreach (string nick in new[] { "alice", "erin" })
                {
                    // THE CONSTRUCTOR HAS ALREADY STARTED THE SERVICE, SO ON THE FIRST PASS THIS
                    // RETURNS AT ONCE.
                    svc.Start();
                    using (Client client = svc.Join(nick))
                    {
                        // STOPPING WHILE THE CLIENT IS CONNECTED MAKES THE SERVER SEND "#BYE# "
                        // AND THE NICK TO IT.
                        svc.Stop();
                        Assert.Equal("#BYE# " + nick, client.Read());
                    }
                }

                string[] log = File.ReadAllLines(svc.LogPath);
                int at = -1;

                foreach (string line in new[] {
                    "STARTING SERVICE", "alice: #JOIN# alice", "STOPING SERVICE", "#BYE# alice",
                    "STARTING SERVICE", "erin: #JOIN# erin", "STOPING SERVICE", "#BYE# erin" })
                {
                    // EACH SEARCH STARTS AFTER THE LAST MATCH, SO THE LINES MUST COME IN THIS
                    // ORDER, WITH OTHER LINES ALLOWED BETWEEN THEM. FINDING ERIN'S RUN AFTER
                    // ALICE'S SHOWS THAT THE SECOND RUN ADDED TO THE LOG.
                    at = Array.IndexOf(log, line, at + 1);
                    Assert.True(at >= 0, "missing in order: " + line);
                }
            }
        }

        // A START THAT CAN'T LISTEN LOGS THE ERROR AND FAILS.

        [Fact]
        public void StartOnAPortInUseLogsTheErrorAndFails()
        {
            using (Service svc = new Service())
            {
                // Connect RETRIES UNTIL THE FIRST RUN LISTENS, SO THE PORT IS KNOWN TO WORK BEFORE
                // IT IS TAKEN.
                svc.Connect().Dispose();
                svc.Stop();
                // HOLDING THE SAME PORT ON ALL ADDRESSES STOPS THE NEXT RUN FROM BINDING IT. IT IS
                // RELEASED ONLY AFTER THAT RUN HAS ENDED.
                TcpListener taken = new TcpListener(IPAddress.Any, svc.Port);
                taken.Start();
                svc.Start();
                // A NONZERO EXIT CODE FROM mono-service MEANS THE START FAILED.
                Assert.NotEqual(0, svc.End());
                taken.Stop();
                // THE WHOLE LINE MUST MATCH, SINCE Contains CHECKS THE ELEMENTS OF THE ARRAY.
                Assert.Contains("ERROR: Address already in use", File.ReadAllLines(svc.LogPath));
            }
        }

        [Fact]
        public void InstallutilRunsInstaller1()
        {
            using (Service svc = new Service())
            {
                // Run ALSO FAILS THE TEST IF installutil EXITS WITH A NONZERO CODE.
                Assert.Contains("OnAfterInstall", svc.Run("mono", "/usr/lib/mono/4.5/installutil.exe svcChat.exe"));
                Assert.Contains("OnAfterUninstall", svc.Run("mono", "/usr/lib/mono/4.5/installutil.exe /u svcChat.exe"));
            }
        }

        [Fact]
        public void NickWithoutNameLogsAnErrorAndTheConnectionGoesOn()
        {
            using (Service svc = new Service())
            {
                using (Client alice = svc.Connect())
                {
                    // A NAMELESS #NICK# BEFORE JOINING MUST NOT BREAK THE CONNECTION: THE JOIN
                    // AFTER IT STILL WORKS.
                    alice.Send("#NICK#");
                    alice.Send("#JOIN# alice");
                    Assert.Equal("#USERLIST# alice", alice.Read());
                    // STOPPING HERE LETS THE SERVER FINISH WRITING THE LOG BEFORE IT IS READ.
                    svc.Stop();
                }

                Assert.Contains(File.ReadAllLines(svc.LogPath), line => line.StartsWith("ERROR: "));
            }
        }

        #endregion

        #region HELPERS

        // RUNS svcChat.exe UNDER mono-service IN A FOLDER OF ITS OWN,
        // WITH ITS OWN CONFIG: A FREE PORT AND THE LOG IN THAT FOLDER.

        class Service : IDisposable
        {
            /// <summary>
            /// A UNIQUE FOLDER FOR EACH Service. Dispose DELETES IT WITH ALL IT HOLDS.
            /// </summary>
            readonly string dir = Directory.CreateTempSubdirectory("svcChat").FullName;
            public readonly int Port;
            Process mono;

            public string LogPath
            {
                get { return Path.Combine(dir, "svcChat.log"); }
            }

            public Service()
            {
                // PORT 0 LETS THE SYSTEM PICK A FREE PORT. IT IS FREED AGAIN SO THAT THE SERVICE
                // CAN BIND IT.
                TcpListener free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();

                // THE CONFIG IS NAMED AFTER THE EXE, SO ITS appSettings APPLY. THE RELATIVE LOG
                // NAME IS EXPECTED IN dir, WHICH LogPath USES.
                File.Copy(Path.Combine(AppContext.BaseDirectory, "svcChat.exe"), Path.Combine(dir, "svcChat.exe"));
                File.WriteAllText(Path.Combine(dir, "svcChat.exe.config"),
                    "<configuration><appSettings><add key=\"port\" value=\"" + Port + "\" />" +
                    "<add key=\"logFilePath\" value=\"svcChat.log\" /></appSettings></configuration>");
                Start();
            }

            // --no-daemon KEEPS mono-service IN THE FOREGROUND, SO THAT
            // ITS PID IS KNOWN AND ITS END CAN BE AWAITED.

            public void Start()
            {
                // THIS DOES NOTHING WHILE A PROCESS IS HELD, SO TWO STARTS IN A ROW NEVER LAUNCH
                // TWO SERVICES.
                if (mono != null) return;
                mono = Process.Start("mono-service", "--no-daemon -d:" + dir + " -l:svcChat.lock " + dir + "/svcChat.exe");
            }

            // THE SERVER LOGS A LINE AFTER IT HAS ANSWERED IT: A SHORT WAIT
            // LETS THAT WRITE END BEFORE OnStop WRITES TO THE SAME LOG.

            public void Stop()
            {
                // THIS DOES NOTHING IF THE SERVICE IS NOT RUNNING, SO Dispose AFTER A TEST THAT
                // ALREADY STOPPED IS HARMLESS.
                if (mono == null) return;
                Thread.Sleep(300);
                // kill SENDS THE DEFAULT TERMINATION SIGNAL. Run FAILS THE TEST IF kill EXITS WITH
                // A NONZERO CODE.
                Run("kill", mono.Id.ToString());
                End();
            }

            // AWAITS THE END OF mono-service AND GIVES ITS EXIT CODE.

            public int End()
            {
                // THE WAIT IS BOUNDED TO TEN SECONDS. CLEARING mono LETS Start LAUNCH AGAIN AND
                // MAKES Stop DO NOTHING.
                Assert.True(mono.WaitForExit(10000), "mono-service did not end");
                int code = mono.ExitCode;
                mono = null;
                return code;
            }

            public Client Connect()
            {
                // UP TO 101 ATTEMPTS, 100 MS APART, WHILE THE SERVICE IS STILL COMING UP. THE
                // FILTER LETS THE LAST FAILURE THROUGH.
                for (int i = 0; ; i++)
                {
                    try { return new Client(Port); }
                    catch (SocketException) when (i < 100) { Thread.Sleep(100); }
                }
            }

            // A CLIENT THAT HAS JOINED AND READ ITS FIRST LIST, SO THAT
            // ITS CONNECTION IS ACCEPTED.

            public Client Join(string _nickName)
            {
                Client client = Connect();
                client.Send("#JOIN# " + _nickName);
                // ONLY THE PREFIX IS CHECKED, BECAUSE THE LIST ALSO HOLDS EARLIER NICKS.
                Assert.StartsWith("#USERLIST# ", client.Read());
                return client;
            }

            /// <summary>
            /// RUNS A COMMAND IN dir AND GIVES ITS STANDARD OUTPUT. IT FAILS THE TEST, SHOWING THAT
            /// OUTPUT, ON A NONZERO EXIT CODE.
            /// </summary>
            public string Run(string _file, string _args)
            {
                ProcessStartInfo info = new ProcessStartInfo(_file, _args);
                info.WorkingDirectory = dir;
                info.RedirectStandardOutput = true;

                using (Process p = Process.Start(info))
                {
                    // ALL OUTPUT IS READ BEFORE WaitForExit, SO A FULL PIPE CANNOT BLOCK THE CHILD
                    // WHILE IT IS AWAITED.
                    string output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.True(p.ExitCode == 0, _file + " exited " + p.ExitCode + ": " + output);
                    return output;
                }
            }

            public void Dispose()
            {
                // THE SERVICE IS STOPPED BEFORE ITS FOLDER IS DELETED.
                Stop();
                Directory.Delete(dir, true);
            }
        }

        class Client : IDisposable
        {
            TcpClient tcp;
            StreamReader sr;
            StreamWriter sw;

            public Client(int _port)
            {
                tcp = new TcpClient("127.0.0.1", _port);
                // WITH A RECEIVE TIMEOUT, A MISSING REPLY MAKES Read THROW AFTER FIVE SECONDS
                // INSTEAD OF HANGING.
                tcp.ReceiveTimeout = 5000;
                sr = new StreamReader(tcp.GetStream());
                sw = new StreamWriter(tcp.GetStream());
                // "\n" ENDS EVERY LINE ON EVERY PLATFORM. AutoFlush PUTS EACH LINE ON THE WIRE
                // BEFORE THE NEXT Read WAITS FOR ITS ANSWER.
                sw.NewLine = "\n";
                sw.AutoFlush = true;
            }

            public void Send(string _msg)
            {
                sw.WriteLine(_msg);
            }

            public string Read()
            {
                // THIS GIVES NULL ONCE THE SERVER HAS CLOSED THE CONNECTION.
                return sr.ReadLine();
            }

            public void Dispose()
            {
                // CLOSING ENDS THE CONNECTION, SO THE SERVER SEES THE END OF ITS STREAM.
                tcp.Close();
            }
        }

        #endregion
    }
}
