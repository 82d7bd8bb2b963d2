/*
 * Appends log lines to a file opened in append mode, flushing each line at once; the lock lets
 * concurrent threads write whole lines, and Close takes the same lock.
 */
using System.IO;

namespace svcChat
{
    public class Logger
    {
        StreamWriter sw;
        FileStream f;

        public Logger(string _filePath)
        {
            f = File.Open(_filePath, FileMode.Append);
            sw = new StreamWriter(f);
        }

        public void WriteLine(string _msg)
        {
            lock (sw)
            {
                sw.WriteLine(_msg);
                sw.Flush();
            }
        }

        public void Close()
        {
            lock (sw)
            {
                if (sw != null) sw.Close();
                if (f != null) f.Close();
            }
        }
    }
}
