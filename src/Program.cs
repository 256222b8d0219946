/*
 * Installs and prepares a local MariaDB server from the console. When no service named MySQL
 * exists, it adds the C++ runtime if it is missing, clears leftover data folders, picks a free
 * port and runs the MSI. On both paths it then finds my.ini, takes the port from it, adds three
 * server settings, restarts the service and pipes a SQL script into the command-line client. The
 * `port` variable flows from the arguments through the collision check into the installer, and is
 * then replaced by the value in the file. Any exception prints its message and ends with exit code
 * 1; success prints connection parameters and returns 0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

namespace PelvaBex {
    class Program {
        /// <summary>
        /// Builds both the download URL and the temporary MSI file name, so the two always agree.
        /// </summary>
        const string MariaDbVersion = "13.0.2";

        /// <summary>
        /// Sent to the client as root through standard input. The IF NOT EXISTS clauses let
        /// repeated runs succeed without touching an existing database or table. The SET GLOBAL
        /// values last only until the next restart, which is why ConfigureMyIni also writes them
        /// into my.ini.
        /// </summary>
        const string SqlScript = @"
SET GLOBAL innodb_strict_mode = 0;
SET GLOBAL sql_mode = 'NO_ENGINE_SUBSTITUTION';

CREATE DATABASE IF NOT EXISTS `topadministrativo`
  CHARACTER SET latin1
  COLLATE latin1_swedish_ci;

USE `topadministrativo`;

CREATE TABLE IF NOT EXISTS `hinotas` (
  `OBSERVACIONES` varchar(3000) DEFAULT NULL,
  `TIPREG` tinyint(4) NOT NULL,
  `CODIGO` varchar(25) NOT NULL,
  `NOTA` char(60) DEFAULT NULL,
  `FECHA` int(11) NOT NULL,
  `HORA` int(11) NOT NULL,
  `RECORDAR` tinyint(4) DEFAULT NULL,
  `FECHARECORDAR` int(11) DEFAULT NULL
) ENGINE=InnoDB DEFAULT CHARSET=latin1 COLLATE=latin1_swedish_ci;
";

        /// <summary>
        /// Accepts `--password=` (may be empty) and `--port=`. A later argument overrides an
        /// earlier one, a port that fails to parse is ignored, and unknown arguments are skipped.
        /// </summary>
        static int Main(string[] args) {
            Console.Title = "Instalador MariaDB para Saint Professional Mas";
            string password = "saintadmin";
            int port = 3306;
            // When the user names a port, that port goes to the installer even if it is occupied,
            // instead of being swapped for a free one.
            bool portExplicit = false;

            foreach (string arg in args) {
                if (arg.StartsWith("--password=", StringComparison.OrdinalIgnoreCase)) {
                    password = arg.Substring("--password=".Length);
                } else if (arg.StartsWith("--port=", StringComparison.OrdinalIgnoreCase) &&
                           int.TryParse(arg.Substring("--port=".Length), out int p)) {
                    port = p;
                    portExplicit = true;
                }
            }

            try {
                Console.WriteLine("============================================================");
                Console.WriteLine("  Instalador de MariaDB Server para Saint Professional Mas");
                Console.WriteLine("============================================================\n");

                // The MSI is told to create a service with this name, so an existing service skips
                // the whole install branch, including the port probe.
                if (!ServiceExists("MySQL")) {
                    EnsureVcRedistX64();
                    // Only runs when no MySQL service exists. It deletes the whole data folder,
                    // including any databases in it, under every Program Files directory starting
                    // with "MariaDB" whose bin folder is gone, so an installed server keeps its
                    // data.
                    CleanLeftoverMariaDbFolder();
                    // Example: the default 3306 is listening and 3307 is free, so the server is
                    // installed on 3307.
                    if (!portExplicit && IsPortInUse(port)) {
                        int freePort = FindNextFreePort(port + 1);
                        Console.ForegroundColor = ConsoleColor.Yellow;
                        Console.WriteLine("[AVISO] El puerto {0} ya esta ocupado. Se usara el puerto {1}.", port, freePort);
                        Console.ResetColor();
                        port = freePort;
                    }
                    InstallMariaDb(password, port);
                } else {
                    Console.WriteLine("[OK] El servicio 'MySQL' ya existe. Se omitira la instalacion.");
                }

                // Reached on both branches; the port, the configuration and the restart all depend
                // on this file.
                string myIniPath = FindMyIni();
                if (string.IsNullOrEmpty(myIniPath) || !File.Exists(myIniPath)) {
                    throw new FileNotFoundException("No se pudo localizar el archivo my.ini de MariaDB.");
                }

                // The file value wins over the argument or probed port, so the summary reports the
                // port the server really uses, including one chosen by an earlier install.
                port = ReadPortFromMyIni(myIniPath, port);

                ConfigureMyIni(myIniPath);
                // Restarting applies the my.ini edits before the SQL script connects.
                RestartMySqlService();

                string clientPath = FindMariaDbClient();
                if (string.IsNullOrEmpty(clientPath)) {
                    throw new FileNotFoundException("No se encontro mariadb.exe ni mysql.exe.");
                }

                RunSqlSetup(clientPath, password);

                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("\n[LISTO] Base de datos configurada correctamente.");
                Console.ResetColor();
                Console.WriteLine("\nParametros para Saint Professional Mas:");
                Console.WriteLine("  Server   : localhost");
                Console.WriteLine("  Database : topadministrativo");
                Console.WriteLine("  User     : root");
                Console.WriteLine("  Password : " + password);
                Console.WriteLine("  Driver   : MySQL ODBC 5.3 ANSI Driver");
                Console.WriteLine("  Port     : " + port);
            } catch (Exception ex) {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\n[ERROR] " + ex.Message);
                Console.ResetColor();
                // Pausing on the error path too keeps a double-clicked console window open long
                // enough to read the message.
                PauseIfInteractive(args);
                return 1;
            }

            PauseIfInteractive(args);
            return 0;
        }

        /// <summary>
        /// Compares against service names, not display names, ignoring case.
        /// </summary>
        static bool ServiceExists(string serviceName) {
            foreach (ServiceController sc in ServiceController.GetServices()) {
                if (sc.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only listening TCP endpoints count, on any local address; outgoing connections and UDP
        /// use are not seen.
        /// </summary>
        static bool IsPortInUse(int port) {
            IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
            foreach (IPEndPoint ep in props.GetActiveTcpListeners()) {
                if (ep.Port == port) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tries twenty ports, from startPort to startPort+19; for 3307 that is 3307 through 3326.
        /// If all are taken it returns startPort unchanged.
        /// </summary>
        static int FindNextFreePort(int startPort) {
            for (int p = startPort; p < startPort + 20; p++) {
                if (!IsPortInUse(p)) {
                    return p;
                }
            }
            return startPort;
        }

        /// <summary>
        /// The presence of vcruntime140_1.dll in the System folder is the only check, and it
        /// returns without network access. Otherwise it downloads the runtime installer to the temp
        /// folder, runs it quietly without a reboot and waits. The exit code is not inspected, and
        /// the finally block removes the file even when launching throws.
        /// </summary>
        static void EnsureVcRedistX64() {
            string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string probe = Path.Combine(systemDir, "vcruntime140_1.dll");
            if (File.Exists(probe)) {
                return;
            }

            // Forces TLS 1.2 for the download; this is a process-wide setting.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string url = "https://aka.ms/vs/17/release/vc_redist.x64.exe";
            string tempExe = Path.Combine(Path.GetTempPath(), "vc_redist.x64.exe");

            Console.WriteLine("Instalando Microsoft Visual C++ Redistributable (x64)...");
            using (WebClient wc = new WebClient()) {
                wc.DownloadFile(url, tempExe);
            }

            try {
                ProcessStartInfo psi = new ProcessStartInfo(tempExe, "/install /quiet /norestart") {
                    UseShellExecute = false
                };
                using (Process p = Process.Start(psi)) {
                    p.WaitForExit();
                }
            } finally {
                if (File.Exists(tempExe)) {
                    File.Delete(tempExe);
                }
            }
        }

        static void CleanLeftoverMariaDbFolder() {
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] dirs = Directory.GetDirectories(progFiles, "MariaDB*");
            foreach (string dir in dirs) {
                string dataDir = Path.Combine(dir, "data");
                // A folder that has both data and bin is left intact, and one without data is
                // skipped.
                if (Directory.Exists(dataDir) && !Directory.Exists(Path.Combine(dir, "bin"))) {
                    Console.WriteLine("Limpiando carpeta residual de intento previo: " + dataDir);
                    Directory.Delete(dataDir, true);
                }
            }
        }

        /// <summary>
        /// Downloads the MSI, then runs msiexec in passive mode with a verbose log. The MSI is
        /// deleted in the finally block whatever the result; the log stays in the temp folder for
        /// ExtractMsiError and for the user.
        /// </summary>
        static void InstallMariaDb(string password, int port) {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string url = $"https://downloads.mariadb.org/rest-api/mariadb/{MariaDbVersion}/mariadb-{MariaDbVersion}-winx64.msi";
            string tempMsi = Path.Combine(Path.GetTempPath(), $"mariadb-{MariaDbVersion}-winx64.msi");
            string logPath = Path.Combine(Path.GetTempPath(), "mariadb_install.log");

            Console.WriteLine($"Descargando MariaDB {MariaDbVersion}...");
            using (WebClient wc = new WebClient()) {
                wc.DownloadFile(url, tempMsi);
            }

            try {
                Console.WriteLine($"Instalando MariaDB Server (servicio MySQL, puerto {port})...");
                // Quotes the password and doubles any embedded quotes, following msiexec property
                // syntax; for example ab"c becomes "ab""c". A null password becomes "".
                string quotedPassword = "\"" + (password ?? "").Replace("\"", "\"\"") + "\"";
                string msiArgs = "/i \"" + tempMsi + "\" SERVICENAME=MySQL PASSWORD=" + quotedPassword + " PORT=" + port + " UTF8=1 /passive /l*v \"" + logPath + "\"";
                ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe", msiArgs) {
                    UseShellExecute = false
                };
                using (Process p = Process.Start(psi)) {
                    p.WaitForExit();
                    if (p.ExitCode != 0) {
                        string hint = ExtractMsiError(logPath);
                        throw new Exception("El instalador MSI fallo con codigo " + p.ExitCode + hint);
                    }
                }
            } finally {
                if (File.Exists(tempMsi)) {
                    File.Delete(tempMsi);
                }
            }
        }

        /// <summary>
        /// Walks the log from its last line backwards, so the most recent line containing "Error "
        /// (with the space) or "failed", in any case, is returned with the log path. It returns an
        /// empty string when the log is absent, and a pointer to the log when nothing matches or
        /// reading throws.
        /// </summary>
        static string ExtractMsiError(string logPath) {
            if (!File.Exists(logPath)) {
                return "";
            }

            try {
                string[] lines = File.ReadAllLines(logPath);
                for (int i = lines.Length - 1; i >= 0; i--) {
                    if (lines[i].IndexOf("Error ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        lines[i].IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0) {
                        return "\nDetalle (" + logPath + "): " + lines[i].Trim();
                    }
                }
            } catch {
                // Ignorar errores de lectura del log.
            }

            return "\nRevisa el log en: " + logPath;
        }

        /// <summary>
        /// For each MariaDB* folder it prefers data\my.ini, then any my.ini anywhere below that
        /// folder. The first folder with a match wins, in the order the file system lists them. It
        /// returns null when none is found.
        /// </summary>
        static string FindMyIni() {
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] dirs = Directory.GetDirectories(progFiles, "MariaDB*");
            foreach (string dir in dirs) {
                string dataIni = Path.Combine(dir, "data", "my.ini");
                if (File.Exists(dataIni)) {
                    return dataIni;
                }

                string[] files = Directory.GetFiles(dir, "my.ini", SearchOption.AllDirectories);
                if (files.Length > 0) {
                    return files[0];
                }
            }

            return null;
        }

        /// <summary>
        /// The first line whose trimmed text starts with port and a number wins, whatever section
        /// it sits in. For example, "port = 3307" gives 3307, while "#port=3308" does not match.
        /// When no line matches, it returns the fallback.
        /// </summary>
        static int ReadPortFromMyIni(string myIniPath, int fallbackPort) {
            foreach (string line in File.ReadAllLines(myIniPath)) {
                Match m = Regex.Match(line.Trim(), @"^port\s*=\s*(\d+)", RegexOptions.IgnoreCase);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int p)) {
                    return p;
                }
            }

            return fallbackPort;
        }

        /// <summary>
        /// Each missing setting is inserted right after every [mysqld] header line. If the file has
        /// no such header, the lines are written back without additions.
        /// </summary>
        static void ConfigureMyIni(string myIniPath) {
            Console.WriteLine("Configurando " + myIniPath + "...");

            List<string> lines = new List<string>(File.ReadAllLines(myIniPath));
            string[] desired = new string[] {
                "skip_ssl",
                "innodb_strict_mode=0",
                "sql_mode=NO_ENGINE_SUBSTITUTION"
            };

            List<string> toInsert = new List<string>();
            foreach (string item in desired) {
                // The key is the text before the first '=', or the whole item for skip_ssl. With
                // \b, "sql_mode_x" does not count as sql_mode, and a commented "#skip_ssl" line is
                // not seen, because only whitespace may precede the key.
                string key = item.Split('=')[0];
                bool exists = lines.Exists(delegate(string l) {
                    return Regex.IsMatch(l, "^\\s*" + Regex.Escape(key) + "\\b", RegexOptions.IgnoreCase);
                });
                if (!exists) {
                    toInsert.Add(item);
                }
            }

            // The file is rewritten as ASCII only when something is missing, so a second run
            // leaves it as it is.
            if (toInsert.Count > 0) {
                List<string> result = new List<string>();
                foreach (string l in lines) {
                    result.Add(l);
                    if (l.Trim().Equals("[mysqld]", StringComparison.OrdinalIgnoreCase)) {
                        result.AddRange(toInsert);
                    }
                }

                File.WriteAllLines(myIniPath, result.ToArray(), Encoding.ASCII);
            }
        }

        /// <summary>
        /// Stops the service unless it is already stopped or stopping, then starts it, waiting up
        /// to 30 seconds for each change. A timeout throws, and Main's catch reports it.
        /// </summary>
        static void RestartMySqlService() {
            Console.WriteLine("Reiniciando servicio MySQL...");
            using (ServiceController sc = new ServiceController("MySQL")) {
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending) {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                }

                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        /// <summary>
        /// Inside one folder mariadb.exe is preferred over mysql.exe; the first folder with either
        /// one wins.
        /// </summary>
        static string FindMariaDbClient() {
            string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string[] dirs = Directory.GetDirectories(progFiles, "MariaDB*");
            foreach (string dir in dirs) {
                string mariadb = Path.Combine(dir, "bin", "mariadb.exe");
                if (File.Exists(mariadb)) {
                    return mariadb;
                }

                string mysql = Path.Combine(dir, "bin", "mysql.exe");
                if (File.Exists(mysql)) {
                    return mysql;
                }
            }

            return null;
        }

        /// <summary>
        /// The password reaches the child process in MYSQL_PWD instead of on its command line.
        /// </summary>
        static void RunSqlSetup(string clientPath, string password) {
            Console.WriteLine("Creando base de datos topadministrativo y tabla hinotas...");

            ProcessStartInfo psi = new ProcessStartInfo(clientPath,
                "--skip-ssl -u root") {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            };
            psi.EnvironmentVariables["MYSQL_PWD"] = password ?? "";

            using (Process p = Process.Start(psi)) {
                p.StandardInput.WriteLine(SqlScript);
                // Closing standard input gives the client end of input, so it runs the script and
                // exits instead of waiting for more commands.
                p.StandardInput.Close();
                // Reading stderr to the end before WaitForExit keeps a full error pipe from
                // stalling both processes. Standard output is not redirected and goes to the
                // console.
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) {
                    throw new Exception("Error ejecutando SQL: " + err);
                }
            }
        }

        /// <summary>
        /// A `--no-pause` argument anywhere, in any case, skips the wait for a key, for unattended
        /// runs.
        /// </summary>
        static void PauseIfInteractive(string[] args) {
            foreach (string arg in args) {
                if (arg.Equals("--no-pause", StringComparison.OrdinalIgnoreCase)) {
                    return;
                }
            }

            Console.WriteLine("\nPresiona cualquier tecla para salir...");
            Console.ReadKey();
        }
    }
}
