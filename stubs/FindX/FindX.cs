// Stand-in for VALLEREL FindX and for its NSIS installer (neither can be had here).
// As `setup.exe /S --updated /D=<dir>` it installs itself as <dir>/VALLEREL FindX.exe;
// as `VALLEREL FindX.exe --user-data-dir=<profile>` it says which version started on which profile.
using System;

static class FindX
{
    static int Main(string[] args)
    {
        string exe = System.Reflection.Assembly.GetExecutingAssembly().Location;
        int d = Array.FindIndex(args, a => a.StartsWith("/D=", StringComparison.Ordinal));
        if (d < 0)
        {
            Console.WriteLine("VALLEREL FindX " + System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductVersion.Split('+')[0] + " started " + string.Join(" ", args));
            return 0;
        }
        string dir = string.Join(" ", args, d, args.Length - d).Substring(3);
        System.IO.File.Copy(exe, System.IO.Path.Combine(dir, "VALLEREL FindX.exe"), true);
        return 0;
    }
}
