// Stand-in for a web browser (a host program, not rebuilt here): it records the URL it is given
// in browser.exe.url beside itself.
using System.IO;
using System.Reflection;

class Browser
{
    static void Main(string[] args)
    {
        File.AppendAllLines(Assembly.GetExecutingAssembly().Location + ".url", args);
    }
}
