/*
 * Launches the installer executable from the directory stored in the registry when a run flag is
 * present, waits for it to exit, then removes the flag.
 */
using System.IO;
using System.Diagnostics;

namespace PelsatecInstallerLauncher
{
    class Program
    {
        static void Main(string[] args)
        {
            var registry = new Registry();

            // Any non-empty value counts as set, so a stored "False" still triggers the launch.
            if (registry.GetKey("RunInstaller") != string.Empty)
            {
                var installDir = registry.GetKey("InstallDir");
                var installerPath = Path.Combine(installDir, "Pelsatec.exe");

                if (File.Exists(installerPath))
                {
                    var p = new Process();
                    p.StartInfo.FileName = installerPath;
                    p.Start();
                    p.WaitForExit();
                }

                // The flag is cleared even when the executable is not found.
                registry.DeleteKey("RunInstaller");
            }
        }
    }
}
