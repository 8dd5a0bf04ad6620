/*
 * Starts an external executable with command-line switches on behalf of the add-in, and provides
 * helpers for temp files. A single shared instance holds a registry key path and value name;
 * GetExeFileName reads the executable path from that value, trying the current user and then the
 * local machine. For the flagged case it instead uses a fixed file next to this assembly. Each
 * public Call method wraps its file arguments in quotes, builds a switch string and passes it to
 * StartExe, which starts the process without waiting and ignores failures. GetValidTempFileName
 * and DeleteFile rely on IsFileInUse, a write-open probe, to tell whether a file is locked.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.IO;
using System.Security;
using Microsoft.Win32;


namespace RenteNo
{
    public class CRenteNo
    {

        /// <summary>
        /// Both stay null until SetRegistryKeyLocation is called; until then GetExeFileName returns
        /// an empty string for every registry-based launch.
        /// </summary>
        private string m_registryKeyName ;
        private string m_registryKeyPath ;

        public void SetRegistryKeyLocation(string registryKeyPath,string registryKeyName)
        {
            m_registryKeyPath = registryKeyPath;
            m_registryKeyName = registryKeyName;
        }

        static CRenteNo m_instance;

        /// <summary>
        /// Creates the instance on the first call and returns the same one afterwards, so the key
        /// location set once is seen by every later caller.
        /// </summary>
        public static CRenteNo getInstance()
        {
            if (m_instance == null)
            {
                m_instance = new CRenteNo(); 
            }
            return m_instance;
        }

        private CRenteNo()
        {
           
        }


        /// <summary>
        /// The per-user value takes precedence over the machine-wide one, and the value found is
        /// turned into a string. When both keys or values are missing, an empty string is returned.
        /// When the flag is true the registry is skipped and the path is built from this assembly's
        /// folder.
        /// </summary>
        private string GetExeFileName(bool isRunningBunkspeed = false)
        {
            if (isRunningBunkspeed == true)
            {
                //the Bunkspeed starter is located next to this assembly
                //BunkspeedStarter.exe
                string exeFullPath = Assembly.GetExecutingAssembly().Location;
                string exePath    = Path.GetDirectoryName(exeFullPath);
                string exeFileName = exePath + "\\BunkspeedStarter.exe";
                return exeFileName;
            }
            if ((m_registryKeyPath == string.Empty) || (m_registryKeyPath == null))
            {
                return string.Empty;
            }

            if ((m_registryKeyName == string.Empty) || (m_registryKeyName == null))
            {
                return string.Empty;
            }

            
            RegistryKey key = Registry.CurrentUser.OpenSubKey(m_registryKeyPath);
            if (key != null)
            {
                Object o = key.GetValue(m_registryKeyName);
                key.Close();
                if (o != null)
                {
                    return o.ToString();
                }
            }

            key = Registry.LocalMachine.OpenSubKey(m_registryKeyPath);
            if (key != null)
            {
                Object o = key.GetValue(m_registryKeyName);
                key.Close();
                if (o != null)
                {
                    return o.ToString();
                }
            }

            return string.Empty;
        }       

      /// <summary>
      /// An empty path ends the launch quietly. Any exception from the lookup or from
      /// Process.Start, such as a missing executable, is swallowed, so callers never learn whether
      /// anything started. Process.Start can return null, so the ?. is needed before the handle is
      /// disposed.
      /// </summary>
      private void StartExe(string param,bool isRunningBunkspeed = false)
      {
         try
         {
              string exeFileName = GetExeFileName(isRunningBunkspeed);
              if ((exeFileName == string.Empty) || (exeFileName == null))
              {
                 return;
              }

              Process.Start(exeFileName, param)?.Dispose();
         }
         catch 
         {
         }
      }

      public void CallHelp()
      {
         string param = " -help ";
         StartExe(param);        
      }

      public void CallAbout()
      {
         string param = " -about ";
         StartExe(param);        

      }

      public void CallEmbedPdf()
      {
         string param = " -pdfembed ";
         StartExe(param);        

      }


      public void CallMergePdf()
      {
         string param = " -pdfmerge  ";
         StartExe(param);        

      }

      public void CallPdfSettings()
      {
         string param = " -pdfTemplate"; 
         StartExe(param);        

      }

      public void CallHTMLSettings()
      {
          string param = " -htmlSettings";
          StartExe(param);

      }

      public void CalliPadSettings()
      {
          string param = " -ipadSettings";
          StartExe(param);

      }


      public void CallRegister()
      {
         string param = " -register ";
         StartExe(param);        

      }

      public void CallDwf2Pdf(string inputFileName)
      {
         // Adds a quote at each end that lacks one, so a path with spaces stays one argument:
         // C:\Temp\a b.dwf becomes "C:\Temp\a b.dwf". An empty or null argument fails here,
         // outside StartExe's try, so the exception reaches the caller.
         if (inputFileName[0] != '"')
         {
            inputFileName = "\"" + inputFileName;
         }
         if (inputFileName[inputFileName.Length - 1] != '"')
         {
            inputFileName = inputFileName + "\"";
         }

         string param =  " -dwf2pdf " + inputFileName;
         StartExe(param);        

      }
      public void CallExportPdf(string inputFileName,bool keepCameras = true)
      {
         if (inputFileName[0] != '"')
         {
            inputFileName = "\"" + inputFileName;
         }
         if (inputFileName[inputFileName.Length - 1] != '"')
         {
            inputFileName = inputFileName + "\"";
         }

         string param = "";

         if (keepCameras == true)
         {
           // With keepCameras the same quoted file is passed twice: -pdfexport "x.dwf" -c "x.dwf".
           param =  " -pdfexport " + inputFileName + " -c " + inputFileName;
         }
         else
         {
           param = " -pdfexport " + inputFileName;
         }

         StartExe(param);
      }

      public void CallImportExport(string inputFile , string outputFile)
      {
         if (inputFile[0] != '"')
         {
            inputFile = "\"" + inputFile;
         }
         if (inputFile[inputFile.Length - 1] != '"')
         {
            inputFile = inputFile + "\"";
         }

         if (outputFile[0] != '"')
         {
            outputFile = "\"" + outputFile;
         }

         if (outputFile[outputFile.Length - 1] != '"')
         {
            outputFile = outputFile + "\"";
         }

         // Both paths are quoted separately and passed in order, input first: -ie "in" "out".
         string param = " -ie " + inputFile + " " + outputFile;
         StartExe(param);
      }



      public void CallExportFile(string inputFileName)
      {
         if (inputFileName[0] != '"')
         {
            inputFileName = "\"" + inputFileName;
         }
         if (inputFileName[inputFileName.Length - 1] != '"')
         {
            inputFileName = inputFileName + "\"";
         }

         // ExportDWF reaches the exporter through this call, with the path of the temp copy.
         string param =  " -extExport " + inputFileName;
         StartExe(param);
      }

      public void CallExportiPad(string inputFileName)
      {
         if (inputFileName[0] != '"')
         {
            inputFileName = "\"" + inputFileName;
         }
         if (inputFileName[inputFileName.Length - 1] != '"')
         {
            inputFileName = inputFileName + "\"";
         }

         string param =  " -extExportiPad " + inputFileName;
         StartExe(param);
      }


      public void CallExportHTML(string inputFileName) 
      {
         if (inputFileName[0] != '"')
         {
            inputFileName = "\"" + inputFileName;
         }
         if (inputFileName[inputFileName.Length - 1] != '"')
         {
            inputFileName = inputFileName + "\"";
         }

          string param = " -htmlExport " + inputFileName;
         StartExe(param);
      }

      public void CallTransferToAlnoNor(string inputFileName)
      {
         if (inputFileName[0] != '"')
         {
            inputFileName = "\"" + inputFileName;
         }
         if (inputFileName[inputFileName.Length - 1] != '"')
         {
            inputFileName = inputFileName + "\"";
         }

          string param =  " -mini " + inputFileName;
         StartExe(param);
      }

      public void CallLinkWithAlnoNor(string inputFileName)
      {
         if (inputFileName[0] != '"')
         {
            inputFileName = "\"" + inputFileName;
         }
         if (inputFileName[inputFileName.Length - 1] != '"')
         {
            inputFileName = inputFileName + "\"";
         }

          string param = " -mini -l " + inputFileName;
          StartExe(param);
      }


      public void CallTransferToBunkspeed(string inputFileName)
      {
         if (inputFileName[0] != '"')
         {
            inputFileName = "\"" + inputFileName;
         }
         if (inputFileName[inputFileName.Length - 1] != '"')
         {
            inputFileName = inputFileName + "\"";
         }

         // Only the quoted file is passed, with no switch, and the flag makes StartExe use the
         // executable next to this assembly instead of the registry value.
         string param =  " " + inputFileName;
         StartExe(param,true);

      }

      /// <summary>
      /// Opening for write fails with an IOException when another process holds the file, and that
      /// case counts as in use. Other failures, such as UnauthorizedAccessException, are not caught
      /// and reach the caller. The stream is closed in finally, so the probe itself never keeps the
      /// file open.
      /// </summary>
      private bool IsFileInUse(string path)
      {
         FileStream stream = null;
         try
         {
            stream = File.Open(path, FileMode.OpenOrCreate,FileAccess.Write);
         }
         catch (IOException)
         {
            return true;
         }
         finally
         {
            if (stream != null)
               stream.Close();
         }

         //file is not locked
         return false;
      }

      /// <summary>
      /// Returns a file name only, never a full path; callers prepend Path.GetTempPath(). A
      /// baseName that already has a dot is kept and fileExt is ignored, so "AlnoNorSldWrks" with
      /// "sldprt" becomes "AlnoNorSldWrks.sldprt".
      /// </summary>
      public string GetValidTempFileName(string baseName = "AlnoNorDWFFile" , string fileExt = "dwf")
      {
          if (baseName.Contains(".") == false)
          {
              baseName = baseName + "." + fileExt;
          }


         // When the name does not exist yet it is returned without a lock check. An existing file
         // that is not locked also keeps its name, so the caller writes over it.
         string tempPath = Path.GetTempPath();
         string fullPath = tempPath + baseName;
         if (File.Exists(fullPath) == false)
           return baseName;

         // While the file is locked, a random digit from 0 to 8 goes before the first dot, so the
         // name grows by one character per round: "AlnoNorSldWrks.sldprt" becomes
         // "AlnoNorSldWrks4.sldprt". Each check also creates the candidate if it is missing.
         while (IsFileInUse(fullPath) == true)
         {
            Random r = new Random();
            // The dot is always present at this point, because a name without one got ".fileExt"
            // appended above.
            int pos = baseName.IndexOf('.');
            baseName = baseName.Insert(pos,r.Next(0,9).ToString());
            fullPath = tempPath + baseName;
         }

         return baseName;
      }

      /// <summary>
      /// Returns true when the file is absent to begin with or is gone after deletion, and false
      /// when it is locked or still exists afterwards. A missing file is reported as success
      /// without any check for a lock. Errors from File.Delete other than a lock are not caught.
      /// </summary>
      public bool DeleteFile(string fileName)
      {
         if (File.Exists(fileName) == false)
            return true;

         if (IsFileInUse(fileName) == true)
         {
            return false;
         }

         File.Delete(fileName);

         if (File.Exists(fileName) == true)
            return false;

         return true;
      }

    }
}
