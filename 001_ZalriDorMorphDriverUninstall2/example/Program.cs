using System.Collections;
using System.Configuration.Install;

namespace ZalriDor.MorphDriverUninstall2.Example
{
    /// <summary>
    /// Does the host's part (the Windows Installer's): creates the custom action, puts each
    /// /key=value argument into Context.Parameters as custom action data and calls Uninstall.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            MorphDriverUninstall installer = new MorphDriverUninstall();
            installer.Context = new InstallContext();
            foreach (string arg in args)
            {
                int split = arg.IndexOf('=');
                installer.Context.Parameters[arg.Substring(1, split - 1)] = arg.Substring(split + 1);
            }
            installer.Uninstall(new Hashtable());
        }
    }
}
