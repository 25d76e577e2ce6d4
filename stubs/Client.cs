// Stand-in for the desktop client (AppExe) that the setup installs; the real client is another
// program. It only appends its working directory to started.txt there, so a run can see that the
// setup started it, and where.
using System;
using System.IO;

static class Client
{
    static void Main()
    {
        string here = Environment.CurrentDirectory;
        File.AppendAllText(Path.Combine(here, "started.txt"), here + Environment.NewLine);
    }
}
