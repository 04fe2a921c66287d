// Stand-in for the plug-in's installer (setup.exe) and the VSTO runtime's uninstaller
// (VSTOInstaller.exe): it only appends its file name and arguments to the file STANDIN_LOG names.
using System;
using System.IO;

class StandIn
{
    static void Main(string[] args)
    {
        String name = Path.GetFileName(typeof(StandIn).Assembly.Location);
        File.AppendAllText(Environment.GetEnvironmentVariable("STANDIN_LOG"),
            (name + " " + String.Join(" ", args)).TrimEnd() + Environment.NewLine);
    }
}
