// Stand-in for the download servers behind System.Net.WebClient, compiled in off Windows only. It
// stands in the global namespace, so it comes before System.Net.WebClient for Program.cs. A
// download copies the file named by the address's last path segment from the folder in
// %DOWNLOADS_FOLDER% (stubs/downloads, set by stubs/windows). Nothing goes to the network.
using System;
using System.IO;
using System.Net;

public class WebClient : IDisposable {
    public void DownloadFile(string address, string fileName) {
        string name = address.Substring(address.LastIndexOf('/') + 1);
        string source = Path.Combine(global::System.Environment.GetEnvironmentVariable("DOWNLOADS_FOLDER") ?? "", name);
        if (!File.Exists(source)) {
            throw new WebException("The remote server returned an error: (404) Not Found. " + address);
        }
        File.Copy(source, fileName, true);
    }

    public void Dispose() {
    }
}
