// Stand-in for the plug-in's installer (setup.exe) and the VSTO runtime's uninstaller
// (VSTOInstaller.exe): it appends its file name and arguments to the file STANDIN_LOG names, takes
// half a second as an installer would, then appends its file name and "ended".
using System;
using System.IO;
using System.Threading;

class StandIn
{
    static void Main(string[] args)
    {
        String name = Path.GetFileName(typeof(StandIn).Assembly.Location);
        String log = Environment.GetEnvironmentVariable("STANDIN_LOG");
        File.AppendAllText(log, (name + " " + String.Join(" ", args)).TrimEnd() + Environment.NewLine);
        Thread.Sleep(500);
        File.AppendAllText(log, name + " ended" + Environment.NewLine);
    }
}
