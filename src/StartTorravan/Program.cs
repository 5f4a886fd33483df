using System;
using System.Diagnostics;
using System.IO;
using Ionic.Zip;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;


namespace StartTorravan
{
    /// <summary>
    /// Holds the launcher entry point and its static helpers; there is no instance state, and
    /// values flow between steps only through locals in Main.
    /// </summary>
    class Program
    {



        /// <summary>
        /// Runs the steps in a fixed order: shutdown request, pause, runtime setup, certificate
        /// removal, certificate addition, jar start. The jar's working directory comes from the
        /// runtime step, and the added certificate is read from the folder that step fills, so the
        /// steps cannot be reordered freely.
        /// </summary>
        static void Main(string[] args)
        {



            // One try covers the whole sequence, so an exception in any step skips all later steps
            // and is only logged; the finally block always writes the closing log line.
            try
            {
                escribirlog("Start");

                // Directory of the running executable, not the current working directory; every
                // LibreriasTorraVan, certificate and jar path below is built from it.
                var directory = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);

                // Used only for the log line below; nothing else depends on it.
                string user = System.Environment.UserDomainName + "\\" + System.Environment.UserName;


                // Stays empty when there is no zip and no qualifying Java folder. The jar is then
                // started with an empty WorkingDirectory, which means the current directory of
                // this process.
                string clientDirectory = string.Empty;
                string fileZipName = directory + "\\LibreriasTorraVan_x86.zip";
                // cmd.exe is taken from the system directory, for example C:\Windows\System32, so
                // it does not rely on PATH.
                string cmdPath = System.Environment.SystemDirectory + "\\cmd.exe";

                escribirlog("user: " + user);

                #region Verificar WebServices
                // Any failure here, such as no service listening on port 9998, is swallowed so
                // that a first start with nothing running still goes on to the later steps.
                try
                {


                    escribirlog("Apagar Servicio");
                    // A plain WebRequest for an http URL sends a GET, so the shutdown is triggered
                    // just by requesting this path.
                    WebRequest requestObjGet = WebRequest.Create("http://localhost:9998/TorravanFirmaServicio/Apagar");
                    WebResponse responseObjGet = requestObjGet.GetResponse();
                    StreamReader Mensaje = new StreamReader(responseObjGet.GetResponseStream());

                    // Only the first line of the reply is read and logged; the rest of the body is
                    // ignored.
                    string result = Mensaje.ReadLine();
                    responseObjGet.Close();
                    escribirlog("Respuesta Apagar: " + result);
                }
                catch (Exception)
                {

                }


                escribirlog("Esperando..");
                // The pause of 1001 ms lies between the shutdown request and the later jar start,
                // giving the previous instance time to stop.
                Thread.Sleep(1001);
                escribirlog("Esperado");
                #endregion




                #region Verificar Librerias
                // The bundled archive takes precedence over any installed Java. It is extracted
                // only when LibreriasTorraVan does not exist yet, but it is deleted in both cases,
                // so later runs use the folder that is already there.
                if (File.Exists(fileZipName))
                {

                    #region Creacion de Carpetas
                    escribirlog("Existe ZIP");

                    // Only used for the existence check; if the folder is already there, the
                    // archive is not extracted again.
                    var bin = directory + "\\LibreriasTorraVan";
                    if (!Directory.Exists(bin))
                    {
                        escribirlog("Descomprimir ZIP");
                        using (ZipFile zip = ZipFile.Read(fileZipName))
                        {
                            // Extracts into the executable's directory, so the archive is expected
                            // to contain a top-level LibreriasTorraVan folder with bin inside it.
                            zip.ExtractAll(directory);
                            zip.Dispose();
                        }
                    }

                    escribirlog("Asignar Directory ZIP");
                    // The trailing backslash makes this usable as the jar's working directory,
                    // where cmd looks for javaw.exe first.
                    clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                    File.Delete(fileZipName);
                    escribirlog("Fin Librerias");

                    #endregion
                }
                else
                {

                    // A 32-bit process on 64-bit Windows gets "C:\Program Files (x86)" here. "86"
                    // is then found at an index above 0, so the search switches to ProgramW6432,
                    // the 64-bit folder. If ProgramW6432 is unset, the null variable concatenates
                    // to just "\Java".
                    string pathJava = Environment.GetEnvironmentVariable("ProgramFiles") + "\\Java";
                    escribirlog("pathjava.." + pathJava);
                    if (pathJava == "" || pathJava.IndexOf("86") > 0)
                    {
                        pathJava = Environment.GetEnvironmentVariable("ProgramW6432") + "\\Java";
                        escribirlog("pathjava64.." + pathJava);
                    }



                    // The x86 folder is searched only when this first Java folder does not exist.
                    // If it exists but no subfolder qualifies, clientDirectory stays empty.
                    if (Directory.Exists(pathJava))
                    {



                        escribirlog("Existe directorio java..");
                        var folder = new DirectoryInfo(pathJava);
                        DirectoryInfo[] Files = folder.GetDirectories();
                        // The first subfolder that holds bin\javaw.exe and passes the version
                        // check is copied into LibreriasTorraVan, and the search stops there. The
                        // order is whatever GetDirectories returns.
                        foreach (DirectoryInfo file in Files)
                        {


                            // A subfolder counts only if it contains bin\javaw.exe; folders
                            // without it are skipped before any version parsing, so they cannot
                            // throw.
                            string JreBinFileTmp = pathJava + "\\" + file.Name + "\\bin\\javaw.exe";


                            if (File.Exists(JreBinFileTmp))
                            {



                                escribirlog("Existe javaw.exe.. " + file.Name);



                                // Version check examples. "jre1.8.0_281" takes the three
                                // characters after "jre" ("1.8") and compares 1.8 >= 1.7. "jre8"
                                // takes the digits after "jre" ("8"), or after "jre-" as in
                                // "jre-10.0.2" ("10"), and compares 8 >= 7. The jdk branches
                                // work the same way. A name whose characters after the prefix are
                                // not numeric makes double.Parse throw, which ends the whole run
                                // in the outer catch.
                                if (file.Name.IndexOf("jre1.", 0) >= 0)
                                {
                                    if (double.Parse(file.Name.ToString().Substring(file.Name.IndexOf("jre1.", 0) + 3, 3)) >= double.Parse("1.7"))
                                    {




                                        // Copies over any existing LibreriasTorraVan content,
                                        // overwriting files with the same name.
                                        DirectoryCopy(pathJava + "\\" + file.Name, directory + "\\LibreriasTorraVan", true);
                                        clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                                        escribirlog("Copiando la carpeta Java ... " + file.Name);
                                        break;





                                    }
                                }
                                else if (file.Name.IndexOf("jre", 0) >= 0)
                                {
                                    // "jre1." names are caught by the branch above, so this regex
                                    // sees forms like "jre8" or "jre-11". A name with no digits
                                    // after "jre" gives an empty group value, and double.Parse
                                    // throws on it.
                                    if (double.Parse(Regex.Match(file.Name, "jre-?(\\d+)").Groups[1].Value) >= double.Parse("7"))
                                    {




                                        DirectoryCopy(pathJava + "\\" + file.Name, directory + "\\LibreriasTorraVan", true);
                                        clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                                        escribirlog("Copiando la carpeta Java ... " + file.Name);
                                        break;
                                    }
                                }
                                else if (file.Name.IndexOf("jdk1.", 0) >= 0)
                                {
                                    // For "jdk1.8.0_202", IndexOf gives 0, and Substring(3, 3)
                                    // yields "1.8", which passes as 1.8 >= 1.7. "jdk1.6.0" yields
                                    // 1.6 and is skipped, so the loop moves to the next subfolder.
                                    if (double.Parse(file.Name.ToString().Substring(file.Name.IndexOf("jdk1.", 0) + 3, 3)) >= double.Parse("1.7"))
                                    {




                                        DirectoryCopy(pathJava + "\\" + file.Name, directory + "\\LibreriasTorraVan", true);
                                        clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                                        escribirlog("Copiando la carpeta Java ... " + file.Name);
                                        break;
                                    }
                                }
                                else if (file.Name.IndexOf("jdk", 0) >= 0)
                                {
                                    // For "jdk-17.0.1" the group is "17", and 17 >= 7 passes. The
                                    // check order means a name holding both "jre" and "jdk" is
                                    // always judged by a jre branch.
                                    if (double.Parse(Regex.Match(file.Name, "jdk-?(\\d+)").Groups[1].Value) >= double.Parse("7"))
                                    {




                                        DirectoryCopy(pathJava + "\\" + file.Name, directory + "\\LibreriasTorraVan", true);
                                        clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                                        escribirlog("Copiando la carpeta Java ... " + file.Name);
                                        break;
                                    }
                                }

                            }
                        }



                    }
                    else
                    {
                        // On a 64-bit process where the first Java folder is absent, this is the
                        // 32-bit install location. The loop below applies the same four-branch
                        // version check.
                        pathJava = Environment.GetEnvironmentVariable("PROGRAMFILES(X86)") + "\\Java";
                        escribirlog("pathjava862.." + pathJava);
                        if (Directory.Exists(pathJava))
                        {



                            escribirlog("Existe directorio java (86)..");
                            var folder = new DirectoryInfo(pathJava);
                            DirectoryInfo[] Files = folder.GetDirectories();
                            foreach (DirectoryInfo file in Files)
                            {


                                string JreBinFileTmp = pathJava + "\\" + file.Name + "\\bin\\javaw.exe";


                                if (File.Exists(JreBinFileTmp))
                                {



                                    escribirlog("Existe javaw.exe.. " + file.Name);



                                    // Same checks as the 64-bit loop: "jre1." and "jdk1." names
                                    // compare the three characters after the prefix against 1.7,
                                    // while the others compare the leading major number against 7.
                                    if (file.Name.IndexOf("jre1.", 0) >= 0)
                                    {
                                        if (double.Parse(file.Name.ToString().Substring(file.Name.IndexOf("jre1.", 0) + 3, 3)) >= double.Parse("1.7"))
                                        {




                                            DirectoryCopy(pathJava + "\\" + file.Name, directory + "\\LibreriasTorraVan", true);
                                            clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                                            escribirlog("Copiando la carpeta Java ... " + file.Name);
                                            break;





                                        }
                                    }
                                    else if (file.Name.IndexOf("jre", 0) >= 0)
                                    {
                                        if (double.Parse(Regex.Match(file.Name, "jre-?(\\d+)").Groups[1].Value) >= double.Parse("7"))
                                        {




                                            DirectoryCopy(pathJava + "\\" + file.Name, directory + "\\LibreriasTorraVan", true);
                                            clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                                            escribirlog("Copiando la carpeta Java ... " + file.Name);
                                            break;
                                        }
                                    }
                                    else if (file.Name.IndexOf("jdk1.", 0) >= 0)
                                    {
                                        if (double.Parse(file.Name.ToString().Substring(file.Name.IndexOf("jdk1.", 0) + 3, 3)) >= double.Parse("1.7"))
                                        {




                                            DirectoryCopy(pathJava + "\\" + file.Name, directory + "\\LibreriasTorraVan", true);
                                            clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                                            escribirlog("Copiando la carpeta Java ... " + file.Name);
                                            break;
                                        }
                                    }
                                    else if (file.Name.IndexOf("jdk", 0) >= 0)
                                    {
                                        if (double.Parse(Regex.Match(file.Name, "jdk-?(\\d+)").Groups[1].Value) >= double.Parse("7"))
                                        {




                                            DirectoryCopy(pathJava + "\\" + file.Name, directory + "\\LibreriasTorraVan", true);
                                            clientDirectory = directory + "\\LibreriasTorraVan\\bin\\";
                                            escribirlog("Copiando la carpeta Java ... " + file.Name);
                                            break;
                                        }
                                    }

                                }
                            }



                        }

                    }





                }

                #endregion



                #region Eliminar Certificado

                escribirlog("Eliminación de certificado ");
                escribirlog("cmdPath" + cmdPath);



                string cmdCommand = "CertUtil -v -delstore -enterprise root \"" + "127.0.0.1" + "\"";




                escribirlog("cmdCommand " + cmdCommand);
                // Configurar la ejecución del proceso
                ProcessStartInfo ps = new ProcessStartInfo();
                // Redirection requires UseShellExecute to be false; without it, the StandardOutput
                // and StandardError reads below would throw.
                ps.RedirectStandardError = true;
                ps.RedirectStandardOutput = true;
                ps.UseShellExecute = false;
                ps.FileName = cmdPath;
                ps.Verb = "runas";
                ps.Arguments = "/c " + cmdCommand;
                ps.RedirectStandardOutput = true;
                ps.RedirectStandardError = true;
                // Ejecutar el comando cmd
                Process process = Process.Start(ps);
                using (process)
                {
                    // The exit code is not read; success and failure are only recorded through
                    // whatever text the command writes.
                    string salida = process.StandardOutput.ReadToEnd();
                    // ReadToEnd returns only when the command closes its stream, so by WaitForExit
                    // the command has already written all its output.
                    string errores = process.StandardError.ReadToEnd();


                    process.WaitForExit();

                    // Any standard output is logged under the success label, and any error output
                    // under the failure label; both can be logged for the same run.
                    if (salida.Length > 0)
                    {
                        escribirlog("Instalación de certificado correcta: " + salida.ToString());

                    }

                    if (errores.Length > 0)
                    {
                        escribirlog("Instalación de certificado erronea : " + errores.ToString());
                    }
                }




                #endregion






                #region Creacion de Certificado
                // The addition runs even if the removal above wrote errors; only an exception
                // would stop it.
                escribirlog("Instalación de certificado ");
                escribirlog("cmdPath" + cmdPath);



                // Requires LibreriasTorraVan\certificado.cer in the executable's directory. It is
                // present only if the extracted archive or the copied Java folder provides it. -f
                // forces the addition even when a matching certificate is already in the store.
                cmdCommand = "certutil -f -v -addstore -enterprise root \"" + directory + "\\LibreriasTorraVan\\certificado.cer\"";




                escribirlog("cmdCommand " + cmdCommand);
                // Configurar la ejecución del proceso
                ProcessStartInfo ps1 = new ProcessStartInfo();
                ps1.RedirectStandardError = true;
                ps1.RedirectStandardOutput = true;
                ps1.UseShellExecute = false;
                ps1.FileName = cmdPath;
                ps1.Verb = "runas";
                ps1.Arguments = "/c " + cmdCommand;
                ps1.RedirectStandardOutput = true;
                ps1.RedirectStandardError = true;
                // Ejecutar el comando cmd
                Process process1 = Process.Start(ps1);
                using (process1)
                {
                    // Same handling as the removal step: both streams are read in full, then
                    // logged by length.
                    string salida = process1.StandardOutput.ReadToEnd();
                    string errores = process1.StandardError.ReadToEnd();


                    process1.WaitForExit();

                    if (salida.Length > 0)
                    {
                        escribirlog("Instalación de certificado correcta: " + salida.ToString());

                    }

                    if (errores.Length > 0)
                    {
                        escribirlog("Instalación de certificado erronea : " + errores.ToString());
                    }
                }




                #endregion




                #region Inicio Jar
                escribirlog("Ejecucion Inicio Jar ");



                // Resolved against the executable's directory, not against clientDirectory.
                string jarFile = "TorravanServicio.jar";
                escribirlog("cmdPath" + cmdPath);



                // javaw.exe is not given a full path, so cmd resolves it from the working
                // directory set below, which is the LibreriasTorraVan bin folder, and then from
                // PATH. The jar itself is expected next to the executable.
                string cmdCommand2 = "javaw.exe -jar \"" + directory + "\\" + jarFile + "\"";




                escribirlog("cmdCommand " + cmdCommand2);
                // Configurar la ejecución del proceso
                ProcessStartInfo ps2 = new ProcessStartInfo();
                ps2.RedirectStandardError = true;
                ps2.RedirectStandardOutput = true;
                ps2.UseShellExecute = false;
                ps2.FileName = cmdPath;
                // The working directory, not PATH alone, decides which javaw.exe cmd finds first.
                // With the bundled or copied runtime, that is LibreriasTorraVan\bin.
                ps2.WorkingDirectory = clientDirectory;
                ps2.Verb = "runas";
                ps2.Arguments = "/c " + cmdCommand2;
                ps2.WindowStyle = ProcessWindowStyle.Hidden;
                // Ejecutar el comando cmd
                Process.Start(ps2);



                // Written right after Process.Start returns, so it records only that cmd was
                // started, not that the jar came up.
                escribirlog("Ejecucion Correcta ");






                #endregion



            }
            catch (Exception ex)
            {
                // Both the message and the stack trace go to the same daily log, as two separate
                // lines.
                escribirlog("Error: " + ex.Message);
                escribirlog("Error: " + ex.StackTrace.ToString());

            }
            finally
            {
                escribirlog("Fin de Proceso");
            }


        }

        /// <summary>
        /// Appends one timestamped line per call to a daily file in the user's temp folder, opening
        /// and closing the file each time. Failures go to the console instead of being thrown. The
        /// return value is the initial false on every path.
        /// </summary>
        public static bool escribirlog(string mensaje)
        {
            var log = false;
            // The name embeds the day as dd_MM_yyyy, so each calendar day gets its own file, and
            // calls on the same day append to it.
            string Logfile = "SignneServicetLog_" + DateTime.Now.ToString("dd_MM_yyyy") + ".log";


            var tempPath = Path.GetTempPath();



            try
            {
                // Recreates the temp folder if it was removed, so AppendText does not fail on a
                // missing directory.
                var tempDirectory = new DirectoryInfo(tempPath); if (!tempDirectory.Exists) tempDirectory.Create();
                var sb = new System.Text.StringBuilder();
                // GetTempPath returns a path ending in a separator, so plain concatenation yields
                // a valid full file name.
                sb.Append(tempPath.Trim()); sb.Append(Logfile);
                string file = sb.ToString();
                // AppendText creates the file when it does not exist yet and otherwise writes at
                // its end.
                StreamWriter writer = File.AppendText(file);
                writer.WriteLine(DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss")
                                 + " - " + mensaje);
                writer.Close();
            }
            catch (Exception ex)
            {

                // Logging errors are reported only on the console, so a failing log write never
                // interrupts Main.
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine("Stack Trace" + ex.StackTrace.ToString());

            }


            return log;
        }
        ///<summary>
        /// Finds the java installation path (as in JAVA_HOME) by inspecting system registry
        ///</summary>
        [Obsolete]
        public static string GetJavaInstallationPath()
        {
            string environmentPath = string.Empty;
            string environmentVariable = string.Empty;

            // A JAVA_HOME already set in the process environment is returned as is, without any
            // registry lookup.
            string javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(javaHome))
            {
                return javaHome;
            }
            else
            {
                //  hardcoded registry key :(
                var environmentSubkey =
                    "SOFTWARE\\JavaSoft\\Java Runtime Environment\\";

                // Reads HKLM; if this key is absent, rk is null and the following GetValue throws.
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(environmentSubkey))
                {
                    // CurrentVersion names the subkey to open; for example "1.8" opens "...\Java
                    // Runtime Environment\1.8".
                    string currentVersion = rk.GetValue("CurrentVersion").ToString();

                    using (RegistryKey key = rk.OpenSubKey(currentVersion))
                    {
                        environmentPath = key.GetValue("JavaHome").ToString();
                        if (null != environmentPath)
                        {//set JAVA_HOME  in environment variable
                            // Writes at machine level, which needs administrative rights; without
                            // them, this call throws.
                            Environment.SetEnvironmentVariable("JAVA_HOME", environmentPath, EnvironmentVariableTarget.Machine);
                            // update path
                            environmentVariable = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
                            if (!string.IsNullOrEmpty(environmentVariable))
                            {
                                // A machine PATH that already mentions %JAVA_HOME% is left
                                // unchanged and is not rewritten.
                                if (environmentVariable.IndexOf("%JAVA_HOME%") < 0)
                                {
                                    // If the literal Java home path is already in PATH, nothing is
                                    // appended, but PATH is still written back unchanged.
                                    if (environmentVariable.IndexOf(environmentPath) < 0)
                                    {
                                        if (environmentVariable.Length > 0)
                                        {
                                            environmentVariable += ";%JAVA_HOME%\\bin";
                                        }
                                        else
                                        {
                                            environmentVariable = "%JAVA_HOME%\\bin";
                                        }
                                    }
                                    Environment.SetEnvironmentVariable("PATH", environmentVariable, EnvironmentVariableTarget.Machine);
                                }
                            }
                            else
                            {
                                // An empty machine PATH is replaced by just the Java bin entry.
                                string input = "%JAVA_HOME%\\bin";
                                Environment.SetEnvironmentVariable("PATH", input, EnvironmentVariableTarget.Machine);

                            }

                        }
                        // Re-reads the machine-level value, so the result is what was just written
                        // rather than the process environment.
                        return Environment.GetEnvironmentVariable("JAVA_HOME", EnvironmentVariableTarget.Machine);
                    }
                }
            }
        }


        /// <summary>
        /// Copies the files of sourceDirName into destDirName, then recurses into each subfolder
        /// when copySubDirs is true. The destination tree is created as needed, and existing files
        /// are overwritten.
        /// </summary>
        private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            //validate if directory source exits
            if (!dir.Exists)
            {
                // Raised before anything is created, so a missing source leaves the destination
                // untouched. In Main it ends the run through the outer catch.
                throw new DirectoryNotFoundException("No existe la carpeta origen a copiar: " + sourceDirName);
            }

            // The subfolder list is taken before the destination is created or filled, so it
            // reflects only the source as it was at that moment.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // create destination directory if not exists
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string tempPath = Path.Combine(destDirName, file.Name);
                // Overwrite is on, so repeated runs replace files of the same name but leave extra
                // files in the destination in place.
                file.CopyTo(tempPath, true);
            }

            // copy recursive subdirectories
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string tempPath = Path.Combine(destDirName, subdir.Name);
                    // Passes copySubDirs on unchanged, so a true value copies the whole tree to
                    // any depth.
                    DirectoryCopy(subdir.FullName, tempPath, copySubDirs);
                }
            }
        }

    }
}
