/*
 * Stops a local HTTP service, then deletes every file under the running executable's directory and
 * the directory itself, logging each step to a daily file in the temp folder. Main sends the stop
 * request, pauses twice, deletes the files one by one, then removes the tree. A failed stop
 * request or a failed file deletion is ignored so the rest still runs, and any other exception is
 * printed to the console. Two helpers edit a directory's access rules, but Main does not call
 * them.
 */
using System;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO;
using System.Net;

namespace StopTorravan
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                escribirlog("Stop");
                string s_path2;
                string User;
                // The entry assembly's own folder is the target of the deletion below.
                s_path2 = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
                User = (Environment.UserDomainName + "\\" + Environment.UserName);

                DirectoryInfo directory = new DirectoryInfo(s_path2);
                escribirlog("user: " + User);

                try
                {
                    escribirlog("Ejecucion Jar ");

                    // Only the first line of the reply is read and logged, and any error here,
                    // such as no service listening on port 9998, falls into the empty catch.
                    WebRequest request = WebRequest.Create("http://localhost:" + 9998 + "/TorravanFirmaServicio/Apagar");
                    WebResponse response = request.GetResponse();
                    System.IO.StreamReader rdr = new System.IO.StreamReader(response.GetResponseStream());
                    string json = rdr.ReadLine();
                    response.Close();
                    escribirlog("Respuesta: " + json);

                    escribirlog("Ejecucion Correcta ");
                }
                catch (Exception)
                {
                }
                escribirlog("Esperando..");
                // Two pauses of 1001 ms, about two seconds in all, run before any file is touched.
                System.Threading.Thread.Sleep(1001);
                escribirlog("Esperado");
                escribirlog("Path : " + s_path2 + "\\LibreriasTorraVan");

                escribirlog("Esperando..");
                System.Threading.Thread.Sleep(1001);
                escribirlog("Esperado");
                // Clearing the read-only flag first matters because a recursive Directory.Delete
                // throws on read-only files, and a file that still cannot be deleted is skipped.
                foreach (var fi in directory.GetFiles("*", SearchOption.AllDirectories))
                {
                    var path = String.Concat(fi.Directory, "\\", fi.Name);
                    var fileInfoCopiado = new FileInfo(path);

                  if (fileInfoCopiado.Exists)
                        {
                      try
                         {
                                fileInfoCopiado.IsReadOnly = false;
                                File.Delete(path);
                         }
                         catch (Exception)
                         {
                         }
                        }

                }

                escribirlog("Eliminando LibreriasTorraVan..");
                // This removes the emptied subfolders and any file left behind; if it throws, the
                // outer catch reports the error.
                Directory.Delete(s_path2,true);
                escribirlog("Eliminando LibreriasTorraVan fin..");

            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("StackTrace: " + ex.StackTrace.ToString());
            }

        }

        /// <summary>
        /// The path must name a directory, and the new allow or deny rule is written back to it at
        /// once.
        /// </summary>
        public static void AgregarSeguridad(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            DirectoryInfo FileInfo = new DirectoryInfo(FileName);
            DirectorySecurity FileSecurity = FileInfo.GetAccessControl();

            FileSecurity.AddAccessRule(new FileSystemAccessRule(Account, Rights, ControlType));
            FileInfo.SetAccessControl(FileSecurity);
        }

        public static void QuitarSeguridad(string FileName, string Account, FileSystemRights Rights, AccessControlType ControlType)
        {
            DirectoryInfo FileInfo = new DirectoryInfo(FileName);
            DirectorySecurity FileSecurity = FileInfo.GetAccessControl();

            // This removes every rule for the account that has the same allow or deny type,
            // whatever rights are passed.
            FileSecurity.RemoveAccessRuleAll(new FileSystemAccessRule(Account, Rights, ControlType));
            FileInfo.SetAccessControl(FileSecurity);
        }

        public static bool escribirlog(string mensaje)
        {
            bool bEscrito = false;

            // The date in the name starts a new log file each day.
            string fileName = "SignneServicetLog_" + DateTime.Now.ToString("dd_MM_yyyy") + ".log";
            string temp_path = System.IO.Path.GetTempPath();

            try
            {
                DirectoryInfo temp = new DirectoryInfo(temp_path);
                if (!temp.Exists) temp.Create();

                StringBuilder name = new StringBuilder();
                name.Append(temp_path.Trim());
                name.Append(fileName);

                string cFileName = name.ToString();

                StreamWriter sw = File.AppendText(cFileName);
                sw.WriteLine(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") + " - " + mensaje);
                sw.Close();
            }
            catch (Exception) { }

            // The result is false whether or not the line was written.
            return bEscrito;
        }

    }
}
