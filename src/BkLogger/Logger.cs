using System;
using System.IO;
using System.Text;

namespace BkLogger
{
    /// <summary>
    /// The program's log: every notice and every reply of the board, one entry a call, appended
    /// in UTF-8 to ArtikNetworkMode.log in the program's folder.
    /// </summary>
    public class Logger
    {
        public static readonly Logger Instance = new Logger();

        readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ArtikNetworkMode.log");

        Logger()
        {
        }

        public void Info(string msg)
        {
            File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " INFO " + msg + Environment.NewLine, Encoding.UTF8);
        }
    }
}
