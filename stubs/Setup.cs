// Stand-in for the real DeskMate setup, a Windows installer that can't be had here.
// It records that it was started by writing its own path to dm-setup.txt in the temp folder.
using System.IO;
using System.Reflection;

static class Setup
{
    static void Main()
    {
        File.WriteAllText(Path.Combine(Path.GetTempPath(), "dm-setup.txt"), Assembly.GetEntryAssembly().Location);
    }
}
