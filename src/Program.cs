using System;
using System.Linq;
using Microsoft.Win32;
using System.IO;

namespace Agilent.Qual
{
    /// <summary>
    /// Console tool that removes a service pack's registry registration and its cached installer
    /// file, but only once the base product has been uninstalled.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Uninstall entry that SP1Installed checks and RemoveSP1 deletes first.
        /// </summary>
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{175E41AD-B48A-4C00-A689-B99FAE9D9B07}";

        private const string WIProductKey = @"SOFTWARE\Classes\Installer\Products\DA14E571A84B00C46A989BF9EAD9B970";
        private const string UserDataKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\DA14E571A84B00C46A989BF9EAD9B970";
        /// <summary>
        /// Child of UserDataKey, read before that tree is deleted because its LocalPackage value
        /// holds the cached installer path.
        /// </summary>
        private const string UserDataInstallPropertiesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData\S-1-5-18\Products\DA14E571A84B00C46A989BF9EAD9B970\InstallProperties";
        private const string LocalPackageValue = "LocalPackage";
        private const string QualKey = @"Software\Agilent\MassHunter\Workstation\Qual\B.06.00";

        /// <summary>
        /// Base product's uninstall entry; while it exists, Main removes nothing.
        /// </summary>
        private const string QualUninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{DAAAC90B-3B77-4C72-B1B1-DD56E4E90DBC}";
        private const string BinFolder = @"bin";
 
        static void Main(string[] args)
        {
            // Cleanup runs only when the base entry is gone and the service pack entry is still
            // present.
            if (!QualInstalled())
            {
                if (SP1Installed())
                {
                    Console.WriteLine("Removing Qual B.06.00 SP1 from Control Panel ...");

                    // Any exception from RemoveSP1 is reported by message only, and steps already
                    // completed are not undone.
                    try
                    {
                        RemoveSP1();

                        Console.WriteLine("    Successful !");
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("    Error: {0}", ex.Message);
                    }
                }
                else
                {
                    Console.WriteLine("Qual B.06.00 SP1 is not installed.");
                }
            }
            else
            {
                Console.WriteLine("Qual B.06.00 has not yet been uninstalled.");
            }

            Console.WriteLine("Press any key to continue");
            Console.Read();
        }

        /// <summary>
        /// Only existence matters, so the opened handle is closed at once.
        /// </summary>
        private static bool QualInstalled()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(QualUninstallKey);

            if (key != null)
            {
                key.Close();
                return true;
            }

            return false;
        }

        private static bool SP1Installed()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(UninstallKey);

            if (key != null)
            {
                key.Close();
                return true;
            }

            return false;
        }

        private static void RemoveSP1()
        {
            // Passing false makes a missing key not an error, so a rerun after a partial removal
            // still proceeds.
            Registry.LocalMachine.DeleteSubKey(UninstallKey, false);

            try
            {
                // DeleteSubKeyTree throws ArgumentException when the key is absent; ignoring it
                // lets every step tolerate an already missing key.
                Registry.LocalMachine.DeleteSubKeyTree(WIProductKey);
            }
            catch (ArgumentException)
            {
            }

            // Must run before the UserDataKey deletion at the step below, which removes this key
            // and the stored path with it.
            RegistryKey installPropertiesKey = Registry.LocalMachine.OpenSubKey(UserDataInstallPropertiesKey);

            if (installPropertiesKey != null)
            {
                try
                {
                    string localPackage = installPropertiesKey.GetValue(LocalPackageValue) as string;

                    // A missing or non-string value gives null through the as cast, and so does
                    // nothing; a path to a file that no longer exists is also skipped.
                    if (localPackage != null && File.Exists(localPackage))
                    {
                        File.Delete(localPackage);
                    }
                }
                finally
                {
                    installPropertiesKey.Close();
                }
            }


            try
            {
                Registry.LocalMachine.DeleteSubKeyTree(UserDataKey);
            }
            catch (ArgumentException)
            {
            }

            try
            {
                // Opened under LocalMachine, so this deletes the machine-wide settings tree, not a
                // per-user one.
                Registry.LocalMachine.DeleteSubKeyTree(QualKey);
            }
            catch (ArgumentException)
            {
            }
        }
    }
}
