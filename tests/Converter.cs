using System;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using RenteNo;
using Xunit;

// The tests share CRenteNo's single instance, the registry and the temp folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MileTia.Tests
{
    /// <summary>
    /// Installs the converter stand-in, as its --install does, and reads what it logs.
    /// </summary>
    static class Converter
    {
        public const string KeyPath = @"Software\AlnoNor\AlnoNor DWF From SolidWorks 2019";
        public static readonly string Dir = Path.GetDirectoryName(typeof(CRenteNo).Assembly.Location) + "/";

        public static void Install()
        {
            CRenteNo.getInstance().SetRegistryKeyLocation(KeyPath, "ExeFileName");
            Registry.CurrentUser.CreateSubKey(KeyPath).SetValue("ExeFileName", Dir + "AlnoNorConverter.exe");
        }

        /// <summary>
        /// Runs the call and answers the line that the program started by it logged, or null when
        /// none was logged within the wait.
        /// </summary>
        public static string Logged(Action call, string program = "AlnoNorConverter", int waitMilliseconds = 15000)
        {
            string log = Path.GetTempPath() + program + ".log";
            File.Delete(log);
            call();
            for (int waited = 0; waited < waitMilliseconds; waited += 100)
            {
                Thread.Sleep(100);
                string text = File.Exists(log) ? File.ReadAllText(log) : "";
                if (text.EndsWith("\n"))
                {
                    return text.Trim();
                }
            }
            return null;
        }
    }
}
