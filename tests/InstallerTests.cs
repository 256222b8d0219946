/*
 * Integration tests that run the built installer as a child process against a private fake Windows
 * root, then check its exit code, console text, the files it leaves under that root and, through
 * the installed client, the live server's state. Run builds the command line and points
 * WINDOWS_ROOT at the root. RunWithPortTaken holds a TCP port open around Run. Query reads values
 * back from the server. xunit makes a new class instance per test, so each test gets its own root,
 * and Dispose stops any server the run left behind before deleting that root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace PelvaBex.Tests {
    /// <summary>
    /// Each test starts the built installer as the README does (stubs/windows, mono, --no-pause) on
    /// a Windows root of its own, and afterwards stops the server it left running and removes the
    /// root. xunit runs the tests of one class one at a time, so they can share port 3306.
    /// </summary>
    public class InstallerTests : IDisposable {
        /// <summary>
        /// Climbs four directories from the test output folder to reach the repository root, so it
        /// depends on the usual bin/configuration/framework layout.
        /// </summary>
        static readonly string RepoRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// Only a path is chosen here; the directory itself is created later by the test or by the
        /// installer.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string MariaDbDir => Path.Combine(root, "Program Files", "MariaDB 13.0");
        string MyIni => Path.Combine(MariaDbDir, "data", "my.ini");
        string PidFile => Path.Combine(root, "Windows", "services", "MySQL.pid");

        (int ExitCode, string Output) Run(params string[] args) {
            // The stub is the process actually started; "mono", the installer path and the flags
            // reach it as arguments, followed by the caller's arguments.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(RepoRoot, "stubs", "windows")) {
                RedirectStandardOutput = true
            };
            psi.ArgumentList.Add("mono");
            psi.ArgumentList.Add(Path.Combine(RepoRoot, "src", "bin", "Debug", "net48", "PelvaBex.exe"));
            psi.ArgumentList.Add("--no-pause");
            foreach (string arg in args) {
                psi.ArgumentList.Add(arg);
            }
            // Every path the installer touches is resolved under this root, which keeps tests
            // apart from each other and from the real machine.
            psi.Environment["WINDOWS_ROOT"] = root;
            using (Process p = Process.Start(psi)) {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output);
            }
        }

        /// <summary>Runs one statement through the installed client and returns its bare output.</summary>
        string Query(string password, string sql) {
            // The statement is wrapped in double quotes inside one argument string, so sql must
            // not contain a double quote; -N drops column headers, leaving just the value after
            // Trim.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(MariaDbDir, "bin", "mariadb.exe"), "-u root -N -e \"" + sql + "\"") {
                RedirectStandardOutput = true
            };
            // The password goes through the environment rather than the command line.
            psi.Environment["MYSQL_PWD"] = password;
            using (Process p = Process.Start(psi)) {
                string output = p.StandardOutput.ReadToEnd().Trim();
                p.WaitForExit();
                return output;
            }
        }

        (int ExitCode, string Output) RunWithPortTaken(int port, params string[] args) {
            // Binding on all interfaces makes the port look occupied to the installer's check and
            // to the server.
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            try {
                return Run(args);
            } finally {
                // Runs even if Run throws, so the port is freed for the next test.
                listener.Stop();
            }
        }

        public void Dispose() {
            if (File.Exists(PidFile)) {
                // Trim removes the trailing newline so kill receives only the pid.
                Process.Start("kill", "-TERM " + File.ReadAllText(PidFile).Trim()).WaitForExit();
                // The server removes its pid file last on shutdown.
                for (int i = 0; i < 300 && File.Exists(PidFile); i++) {
                    Thread.Sleep(100);
                }
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void FreshInstallSetsUpServerDatabaseAndSettings() {
            // A data folder from another version that is expected to be removed.
            string leftover = Path.Combine(root, "Program Files", "MariaDB 12.0", "data");
            Directory.CreateDirectory(leftover);
            // A working install under the MSI's default service name keeps its databases.
            string working = Path.Combine(root, "Program Files", "MariaDB 11.4");
            Directory.CreateDirectory(Path.Combine(working, "bin"));
            Directory.CreateDirectory(Path.Combine(working, "data", "clientes"));
            Directory.CreateDirectory(Path.Combine(root, "Windows", "services"));
            // An empty file in services stands for a registered service, here under a different
            // service name.
            File.WriteAllText(Path.Combine(root, "Windows", "services", "MariaDB"), "");

            (int exitCode, string output) = Run("--password=secreto");

            Assert.Equal(0, exitCode);
            Assert.Contains("[LISTO]", output);
            Assert.Contains("Password : secreto", output);
            Assert.Contains("Port     : 3306", output);
            Assert.True(File.Exists(Path.Combine(root, "Windows", "System32", "vcruntime140_1.dll")));
            Assert.False(Directory.Exists(leftover));
            Assert.True(Directory.Exists(Path.Combine(working, "data", "clientes")));
            string[] ini = File.ReadAllLines(MyIni);
            int header = Array.IndexOf(ini, "[mysqld]");
            // The range takes the three lines right after the [mysqld] header, so their order
            // counts.
            Assert.Equal(new[] { "skip_ssl", "innodb_strict_mode=0", "sql_mode=NO_ENGINE_SUBSTITUTION" }, ini[(header + 1)..(header + 4)]);
            Assert.Equal("hinotas", Query("secreto", "SHOW TABLES FROM topadministrativo"));
            Assert.Equal("0", Query("secreto", "SELECT @@innodb_strict_mode"));
        }

        [Fact]
        public void TakenDefaultPortMovesInstallToNextFreePort() {
            (int exitCode, string output) = RunWithPortTaken(3306);

            Assert.Equal(0, exitCode);
            Assert.Contains("[AVISO] El puerto 3306 ya esta ocupado. Se usara el puerto 3307.", output);
            Assert.Contains("Port     : 3307", output);
        }

        [Fact]
        public void TakenExplicitPortFailsInstallWithLogDetail() {
            (int exitCode, string output) = RunWithPortTaken(3306, "--port=3306");

            Assert.Equal(1, exitCode);
            Assert.Contains("El instalador MSI fallo con codigo", output);
            Assert.Contains("Detalle (", output);
        }

        [Fact]
        public void SecondRunKeepsSettingsReadsPortAndChecksPassword() {
            Assert.Equal(0, Run("--password=secreto").ExitCode);
            string ini = File.ReadAllText(MyIni);
            // Changes the spacing of one setting and the port, so the second run must keep hand
            // edits and read its port from my.ini.
            File.WriteAllText(MyIni, ini.Replace("innodb_strict_mode=0", "innodb_strict_mode = 1").Replace("port=3306", "port=3310"));

            (int exitCode, string output) = Run("--password=secreto");

            Assert.Equal(0, exitCode);
            Assert.Contains("[OK] El servicio 'MySQL' ya existe", output);
            Assert.Contains("Port     : 3310", output);
            Assert.Equal("3310", Query("secreto", "SELECT @@port"));
            ini = File.ReadAllText(MyIni);
            Assert.Contains("innodb_strict_mode = 1", ini);
            Assert.DoesNotContain("innodb_strict_mode=0", ini);

            (exitCode, output) = Run("--password=otra");

            Assert.Equal(1, exitCode);
            Assert.Contains("[ERROR] Error ejecutando SQL: ERROR 1045", output);
        }

        [Fact]
        public void RegisteredServiceWithoutMyIniFails() {
            Directory.CreateDirectory(Path.Combine(root, "Windows", "services"));
            // A service that exists with no my.ini to find.
            File.WriteAllText(Path.Combine(root, "Windows", "services", "MySQL"), "");

            (int exitCode, string output) = Run();

            Assert.Equal(1, exitCode);
            Assert.Contains("[ERROR] No se pudo localizar el archivo my.ini de MariaDB.", output);
        }
    }
}
