// Stand-in for the AlnoNor converter program and, copied as BunkspeedStarter.exe, for the Bunkspeed
// starter: both are outside programs that are not to be had here. It converts nothing: it prints
// the arguments it was started with and appends them as one line to <temp folder><its name>.log.
// Started with --install, it writes its own path where the converter's installer would.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace AlnoNorConverter
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string exeFileName = Assembly.GetEntryAssembly().Location;
            if (args.Length == 1 && args[0] == "--install")
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\AlnoNor\AlnoNor DWF From SolidWorks 2019"))
                {
                    key.SetValue("ExeFileName", exeFileName);
                }
                Console.WriteLine("installed " + exeFileName);
                return 0;
            }
            // An argument holding a space is logged quoted, so that the log shows where each one ends.
            string line = string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            Console.WriteLine(line);
            string logFileName = Path.GetTempPath() + Path.GetFileNameWithoutExtension(exeFileName) + ".log";
            using (FileStream log = new FileStream(logFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                // Several copies may start at once: each waits for the others' lock before it appends.
                while (!TryLock(log))
                {
                    Thread.Sleep(10);
                }
                log.Seek(0, SeekOrigin.End);
                byte[] bytes = Encoding.UTF8.GetBytes(line + Environment.NewLine);
                log.Write(bytes, 0, bytes.Length);
            }
            return 0;
        }

        static bool TryLock(FileStream log)
        {
            try
            {
                log.Lock(0, 1);
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }
    }
}
