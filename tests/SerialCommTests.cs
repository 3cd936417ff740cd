/*
 * Runs SerialComm against a pseudo-terminal pair made by socat. SerialComm opens end A, and the
 * test plays the board on end B. Each test gets its own temp folder, socat process and ports, all
 * removed again in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ArtikNetworkMode.Tests
{
    /// <summary>
    /// SerialComm on one end of a socat pseudo-terminal pair; the test plays the board on the other.
    /// </summary>
    public class SerialCommTests : IDisposable
    {
        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly Process socat;
        readonly SerialPort board;
        readonly SerialComm serialport = new SerialComm();

        public SerialCommTests()
        {
            Directory.CreateDirectory(folder);
            socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=A pty,raw,echo=0,link=B") { WorkingDirectory = folder });
            // Polls up to 100 times at 50 ms, about five seconds, until socat has made both links.
            // The loop ends silently, so a slow socat surfaces as a failure to open B.
            for (int i = 0; i < 100 && !(File.Exists(Path.Combine(folder, "A")) && File.Exists(Path.Combine(folder, "B"))); i++)
            {
                Thread.Sleep(50);
            }

            board = new SerialPort(Path.Combine(folder, "B"), 115200) { ReadTimeout = 5000 };
            board.Open();
        }

        public void Dispose()
        {
            serialport.Close();
            board.Close();
            socat.Kill();
            socat.WaitForExit();
            Directory.Delete(folder, true);
        }

        void Open(int timeout)
        {
            string response = "";
            // The response is the assert message, so a failed Connect reports its exception text.
            Assert.True(serialport.Connect(Path.Combine(folder, "A"), 115200, ref response, "\r\n", timeout), response);
        }

        [Fact]
        public async Task QueryReturnsEchoOutputAndPrompt()
        {
            Open(5000);
            string response = "";
            // The board side runs on its own task, because SerialQuery blocks the test thread
            // while it polls.
            Task answer = Task.Run(() =>
            {
                Assert.Equal("ls /etc/wifi", board.ReadTo("\r"));
                // Replies with the echo of the command, its output and a prompt ending in '#', the
                // expect text.
                board.Write("ls /etc/wifi\r\n43455c0_sta.bin  fw.bin  wlarm\r\n[root@localhost wifi]# ");
            });

            Assert.True(serialport.SerialQuery("ls /etc/wifi\r", "#", ref response));
            await answer;
            Assert.StartsWith("ls /etc/wifi\r\n43455c0_sta.bin  fw.bin  wlarm\r\n[root@localhost wifi]#", response);
        }

        [Fact]
        public async Task QueryWithoutPromptFailsAfterTimeout()
        {
            // The board echoes the command but never sends '#', so SerialQuery must give up after
            // 500 ms and return only the echo.
            Open(500);
            string response = "";
            Task answer = Task.Run(() =>
            {
                board.ReadTo("\r");
                board.Write("ping -c 3 '10.0.0.1' > pingtest1.log\r\n");
            });

            Stopwatch elapsed = Stopwatch.StartNew();
            Assert.False(serialport.SerialQuery("ping -c 3 '10.0.0.1' > pingtest1.log\r", "#", ref response));
            await answer;
            Assert.True(elapsed.ElapsedMilliseconds >= 500);
            Assert.Equal("ping -c 3 '10.0.0.1' > pingtest1.log\r\n", response);
        }

        [Fact]
        public void SendReachesBoardAndReadExistingReturnsItsReply()
        {
            Open(5000);
            serialport.Send("root\r");
            Assert.Equal("root", board.ReadTo("\r"));
            board.Write("Password: ");

            string response = "";
            // Polls because the reply may still be in transit; 100 tries at 20 ms bound the wait
            // to about two seconds.
            for (int i = 0; i < 100 && response == ""; i++)
            {
                Thread.Sleep(20);
                response = serialport.ReadExisting();
            }
            Assert.Equal("Password: ", response);
            // An empty second read shows that the first read consumed the buffered reply.
            Assert.Equal("", serialport.ReadExisting());
        }

        [Fact]
        public void ConnectToMissingPortFailsWithReason()
        {
            string response = "";
            Assert.False(serialport.Connect(Path.Combine(folder, "missing"), 115200, ref response, "\r\n", 5000));
            Assert.NotEqual("", response);
            Assert.False(serialport.IsOpen());
        }
    }
}
