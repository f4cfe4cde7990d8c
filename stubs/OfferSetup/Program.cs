// Stand-in for an advertiser's offer installer, which can't be had: it installs nothing and only
// leaves behind what OfferInstallationChecker looks for.
// Usage: OfferSetup.exe [--name NAME] [--file PATH]... [--exit CODE]
//   --name  creates the Add/Remove-programs key HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\NAME
//   --file  creates the file; a relative path is taken in the user's temp folder, as the checker does
//   --exit  the exit code to return (0 when absent)
using System;
using System.IO;
using Microsoft.Win32;

namespace OfferSetup
{
    public static class Program
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        public static int Main(string[] args)
        {
            var exitCode = 0;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--name":
                        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey + value))
                        {
                            key.SetValue("DisplayName", value);
                        }
                        break;
                    case "--file":
                        File.WriteAllText(Path.Combine(Path.GetTempPath(), value), "installed by OfferSetup");
                        break;
                    case "--exit":
                        exitCode = int.Parse(value);
                        break;
                }
            }
            Console.WriteLine($"OfferSetup: done, exit code {exitCode}");
            return exitCode;
        }
    }
}
