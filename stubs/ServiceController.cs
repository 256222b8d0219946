// Stand-in for the Windows Service Control Manager behind System.ServiceProcess, compiled in off
// Windows only (the real assembly is not referenced there). A service is an executable file
// %SystemRoot%/services/<name>, its command, as a service's binary path is on Windows. It is
// Running while %SystemRoot%/services/<name>.pid names a live process: the service writes that
// file itself once it accepts work and removes it when it stops.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace System.ServiceProcess {
    public enum ServiceControllerStatus {
        Stopped = 1,
        StopPending = 3,
        Running = 4
    }

    public class ServiceController : IDisposable {
        public ServiceController(string name) {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        static string ServicesFolder {
            get { return Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "", "services"); }
        }

        string CommandPath {
            get { return Path.Combine(ServicesFolder, ServiceName); }
        }

        public static ServiceController[] GetServices() {
            List<ServiceController> services = new List<ServiceController>();
            if (Directory.Exists(ServicesFolder)) {
                foreach (string file in Directory.GetFiles(ServicesFolder)) {
                    if (Path.GetExtension(file) != ".pid") {
                        services.Add(new ServiceController(Path.GetFileName(file)));
                    }
                }
            }
            return services.ToArray();
        }

        int RunningPid() {
            string pidFile = CommandPath + ".pid";
            int pid;
            if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out pid) &&
                Directory.Exists("/proc/" + pid)) {
                return pid;
            }
            return 0;
        }

        public ServiceControllerStatus Status {
            get { return RunningPid() != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
        }

        public void Start() {
            // The shell starts the command in the background with its own input and output, so it
            // goes on after the caller exits and the caller's output pipe closes.
            ProcessStartInfo psi = new ProcessStartInfo("/bin/sh",
                "-c \"\\\"$0\\\" </dev/null >/dev/null 2>&1 &\" \"" + CommandPath + "\"") {
                UseShellExecute = false
            };
            using (Process p = Process.Start(psi)) {
                p.WaitForExit();
            }
        }

        public void Stop() {
            int pid = RunningPid();
            if (pid != 0) {
                using (Process p = Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false })) {
                    p.WaitForExit();
                }
            }
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout) {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus) {
                if (DateTime.UtcNow > deadline) {
                    throw new TimeoutException("El servicio " + ServiceName + " no llego al estado " + desiredStatus + " a tiempo.");
                }
                Thread.Sleep(200);
            }
        }

        public void Dispose() {
        }
    }
}
