// Stand-in for the Windows folders of System.Environment, compiled in off Windows only. It stands
// in the global namespace, so it comes before System.Environment for Program.cs. ProgramFiles is
// %ProgramFiles% and System is %SystemRoot%/System32, the variables that Windows itself sets
// (stubs/windows sets them here).
using System.IO;

public static class Environment {
    public enum SpecialFolder { System, ProgramFiles }

    public static string GetFolderPath(SpecialFolder folder) {
        if (folder == SpecialFolder.ProgramFiles) {
            return global::System.Environment.GetEnvironmentVariable("ProgramFiles") ?? "";
        }
        return Path.Combine(global::System.Environment.GetEnvironmentVariable("SystemRoot") ?? "", "System32");
    }
}
