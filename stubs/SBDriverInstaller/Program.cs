// Stand-in for the audio driver's installer (a device driver tool, not rebuilt here): it records
// its arguments in SBDriverInstaller.exe.args beside itself and exits 0.
using System.IO;
using System.Reflection;

class SBDriverInstaller
{
    static void Main(string[] args)
    {
        File.AppendAllLines(Assembly.GetExecutingAssembly().Location + ".args", new[] { string.Join(" ", args) });
    }
}
