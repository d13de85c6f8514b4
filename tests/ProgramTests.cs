/*
 * Tests a console program that is loaded by assembly name and run through its entry point against
 * a Mono registry redirected to a random temporary directory. Each test starts from an empty
 * SOFTWARE tree under LocalMachine and seeds keys at paths read from the program's private static
 * string fields. It then runs the entry point with console input and output swapped, and checks
 * the printed text and which keys and files remain.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace Agilent.Qual.Tests
{
    public class ProgramTests
    {
        private static readonly MethodInfo EntryPoint;

        static ProgramTests()
        {
            // Mono's registry reads this path on first use, so it is set before any registry call.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            EntryPoint = Assembly.Load("RemoveSP1").EntryPoint;
        }

        public ProgramTests()
        {
            // xUnit builds a new instance for every test, so this clears keys left by the previous
            // test; passing false skips the exception when SOFTWARE is already absent.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE", false);
        }

        private static string Key(string name)
        {
            // Reads a private static field of the entry point's declaring type; a misspelled name
            // makes GetField return null and this line throw.
            return (string)EntryPoint.DeclaringType.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static void Create(string path)
        {
            Registry.LocalMachine.CreateSubKey(path).Close();
        }

        private static bool Exists(string path)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
            {
                return key != null;
            }
        }

        private static string Run()
        {
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            StringWriter output = new StringWriter();
            // An empty input stream makes any read from Console.In end at once instead of waiting
            // on the real console.
            Console.SetIn(new StringReader(""));
            Console.SetOut(output);

            try
            {
                // Exceptions from the program arrive wrapped by reflection, and the finally block
                // restores the console even then.
                EntryPoint.Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }

            return output.ToString();
        }

        private static void SetLocalPackage(string file)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key("UserDataInstallPropertiesKey")))
            {
                key.SetValue(Key("LocalPackageValue"), file);
            }
        }

        [Fact]
        public void RemovesTheLeftoverServicePackAndKeepsItsNeighbours()
        {
            string uninstallKey = Key("UninstallKey");
            // Swaps the last path segment; for a key of A\B\{X} the neighbour becomes A\B\{Other},
            // under the same parent.
            string sibling = uninstallKey.Substring(0, uninstallKey.LastIndexOf('\\')) + @"\{Other}";
            // GetTempFileName creates a real empty file, so the later File.Exists check shows that
            // the program deleted it.
            string package = Path.GetTempFileName();
            Create(uninstallKey);
            Create(sibling);
            Create(Key("WIProductKey") + @"\SourceList");
            Create(Key("QualKey") + @"\Settings");
            SetLocalPackage(package);

            string output = Run();

            Assert.Contains("Removing Qual B.06.00 SP1 from Control Panel ...", output);
            Assert.Contains("    Successful !", output);
            Assert.EndsWith("Press any key to continue" + Environment.NewLine, output);
            foreach (string name in new[] { "UninstallKey", "WIProductKey", "UserDataKey", "QualKey" })
            {
                Assert.False(Exists(Key(name)), name);
            }
            Assert.True(Exists(sibling));
            Assert.False(File.Exists(package));
        }

        [Fact]
        public void LeavesEverythingWhileTheMainProductIsInstalled()
        {
            // The main product's uninstall entry being present is what the program reports as not
            // yet uninstalled.
            Create(Key("QualUninstallKey"));
            Create(Key("UninstallKey"));

            Assert.Contains("Qual B.06.00 has not yet been uninstalled.", Run());
            Assert.True(Exists(Key("UninstallKey")));
        }

        [Fact]
        public void SaysSoWhenTheServicePackIsNotInstalled()
        {
            Assert.Contains("Qual B.06.00 SP1 is not installed.", Run());
        }

        [Fact]
        public void FinishesOnAPartlyCleanedMachine()
        {
            Create(Key("UninstallKey"));
            // The random name is never created, so the recorded package file is missing and the
            // run must still succeed.
            SetLocalPackage(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));

            Assert.Contains("    Successful !", Run());
            Assert.False(Exists(Key("UninstallKey")));
            Assert.False(Exists(Key("UserDataKey")));
        }

        [Fact]
        public void StopsTheRemainingStepsWhenOneFails()
        {
            // A subkey under UninstallKey is the setup this test expects to make a step fail,
            // leaving QualKey untouched.
            Create(Key("UninstallKey") + @"\Child");
            Create(Key("QualKey"));

            string output = Run();

            Assert.Contains("    Error: ", output);
            Assert.DoesNotContain("Successful", output);
            Assert.True(Exists(Key("QualKey")));
        }
    }
}
