/*
 * Writes timestamped lines to a daily text file in a log folder beside the running assembly, and
 * deletes named files from the assembly's own folder. Both public methods swallow every exception,
 * so logging failures never reach the caller.
 */
using System;
using System.IO;
using System.Reflection;

namespace ServiceHoaDonDauVao
{
    public class Logs
    {
        /// <summary>
        /// A missing folder or file is not an error, and failures while deleting are ignored.
        /// </summary>
        public static void DeleteLogMail(string fileName)
        {
            try
            {
                string pathFolderBin = GetPathFolderBin();
                if (!Directory.Exists(pathFolderBin))
                {
                    return;
                }

                string pathLogFile = Path.Combine(pathFolderBin, fileName);
                if (File.Exists(pathLogFile))
                {
                    File.Delete(pathLogFile);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each call opens the file, appends one line and closes it; StreamWriter creates the file
        /// when it does not exist yet. Each line is the local time in yyyy-MM-dd HH:mm:ss form, a
        /// colon and the message.
        /// </summary>
        public static void WriteToLogFile(string logMessage)
        {
            try
            {
                #region Create the log message
                string logInfor = string.Empty;
                string pathLogFolder = GetPathLogFolder();
                if (!Directory.Exists(pathLogFolder))
                {
                    Directory.CreateDirectory(pathLogFolder);
                }

                string pathLogFile = GetPathLogFile(pathLogFolder);
                logInfor = string.Format("{0}: {1}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), logMessage);

                StreamWriter sw;
                if (!File.Exists(pathLogFile))
                {
                    sw = new StreamWriter(pathLogFile);
                }
                else
                {
                    sw = File.AppendText(pathLogFile);
                }

                sw.WriteLine(logInfor);
                sw.Close();
                #endregion
            }
            catch
            {
            }
        }

        /// <summary>
        /// Strips the module file name from the assembly path to get its folder, e.g.
        /// C:\svc\App.exe with module App.exe gives C:\svc\, then appends log and creates that
        /// folder if needed.
        /// </summary>
        private static string GetPathLogFolder()
        {
            string pathLogFolder = Assembly.GetExecutingAssembly().Location;
            string module_name = Assembly.GetExecutingAssembly().ManifestModule.Name;
            pathLogFolder = pathLogFolder.Replace(module_name, "");

            pathLogFolder = Path.Combine(pathLogFolder, "log");
            if (!Directory.Exists(pathLogFolder))
            {
                Directory.CreateDirectory(pathLogFolder);
            }
            return pathLogFolder;
        }

        private static string GetPathFolderBin()
        {
            string pathFolderBin = Assembly.GetExecutingAssembly().Location;
            string module_name = Assembly.GetExecutingAssembly().ManifestModule.Name;
            pathFolderBin = pathFolderBin.Replace(module_name, "");
            return pathFolderBin;
        }
        /// <summary>
        /// One file per local calendar day, named log_yyyyMMdd.txt, so a new file starts after
        /// midnight.
        /// </summary>
        private static string GetPathLogFile(string pathLogFolder)
        {
            string logFileName = string.Format("log_{0}.txt", DateTime.Now.ToString("yyyyMMdd"));
            string pathLogFile = Path.Combine(pathLogFolder, logFileName);
            return pathLogFile;
        }
    }
}
