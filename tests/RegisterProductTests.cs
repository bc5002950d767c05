/*
 * Tests for the product registration console tool, each run in a fresh temporary folder that
 * becomes the current directory while Console output is captured in a StringWriter. The
 * constructor sets this up and Dispose undoes it, restoring the saved folder, Console streams,
 * exit code and registration URL variable before deleting the folder. Tests call
 * ProductRegistrar.Run with a product name and two flags, then check printed text,
 * Environment.ExitCode and the .reg.txt file left behind. Network cases start a Python stub server
 * and point the tool at it through REGISTRATION_URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using Galtario.RegisterProduct;
using Galtario.RegisterProduct.Properties;
using Xunit;

namespace Tests
{
    // Changes the current folder, Console and Environment.ExitCode, so it runs alone.
    [Collection("Console")]
    public class RegisterProductTests : IDisposable
    {
        // Complete saved details as the tool writes them. The codes are placeholders that pass no
        // check; no key, activation code or licence is made here.
        private const string SavedDetails = "\"FirstName\"=\"Ann\"\n\"LastName\"=\"Lee\"\n\"Email\"=\"ann@example.com\"\n\"Company\"=\"Acme\"\n\"Country\"=\"NZ\"\n\"ProductCode\"=\"B93RM-YDKB8-TQQ4G-T2C\"\n\"RegistrationCode\"=\"none\"\n\"ActivationCode\"=\"none\"\n";

        /// <summary>
        /// These originals are captured by field initializers, which run before the constructor
        /// changes them, so Dispose can put them back.
        /// </summary>
        private readonly string oldDir = Directory.GetCurrentDirectory();
        private readonly TextWriter oldOut = Console.Out;
        private readonly TextReader oldIn = Console.In;
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own empty temp folder.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("reg").FullName;
        private readonly StringWriter output = new StringWriter();

        public RegisterProductTests()
        {
            // Relative names used by the tests and the tool, such as "dbgate.dll" and
            // "odatadb.reg.txt", now resolve inside the temp folder.
            Directory.SetCurrentDirectory(dir);
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(oldOut);
            Console.SetIn(oldIn);
            Directory.SetCurrentDirectory(oldDir);
            // Clears the URL set by StartStub so a later test cannot reach a stub that has already
            // been killed.
            Environment.SetEnvironmentVariable("REGISTRATION_URL", null);
            Environment.ExitCode = 0;
            // The recursive delete runs last, after the current directory has moved out of the
            // folder, and removes any saved registration files.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Job1_ChoosesProductFromFileOrByNameIgnoringCase()
        {
            // With no name given, the product is taken from this file, so the first run prints a
            // line starting with DBGate.
            File.WriteAllText("dbgate.dll", "");
            ProductRegistrar.Run(null, true, false);
            ProductRegistrar.Run("oDaTaDb", true, false);
            // The first word of each printed line is the product name, giving ["DBGate",
            // "ODataDB"]. The mixed-case "oDaTaDb" still matches.
            Assert.Equal(new[] { "DBGate", "ODataDB" }, Array.ConvertAll(output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries), l => l.Split(' ')[0]));
        }

        [Theory]
        [InlineData("Foo")]
        [InlineData(null)]
        public void Job1_UnknownNameOrNoProductFilesExitsWith3(string name)
        {
            ProductRegistrar.Run(name, true, false);
            // For "Foo", the UnknownProduct format is filled with that name. For null in an empty
            // folder, NoProductsFound is printed.
            Assert.Equal((name == null ? Resources.NoProductsFound : string.Format(Resources.UnknownProduct, name)) + Environment.NewLine, output.ToString());
            Assert.Equal(3, Environment.ExitCode);
        }

        [Fact]
        public void Job2_InfoWithoutValidLicencePrintsNotRegistered()
        {
            File.WriteAllText("odatadb.reg.txt", SavedDetails);
            ProductRegistrar.Run("odatadb", true, false);
            // The placeholder codes hold no valid licence, so the info line is the name, version
            // 3.0 and NotRegistered.
            Assert.Equal("ODataDB 3.0 " + Resources.NotRegistered + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void Job3_PromptsThenStopsAtDataConsentWithoutSaving()
        {
            // The consents are read with Console.ReadKey: with a real terminal it would wait for a
            // key, so this runs only where input is redirected (CI); job 3 is tried in a terminal.
            if (!Console.IsInputRedirected)
                return;
            // Answers the prompts in order: an empty product code, meaning trial, then company,
            // country, first name, last name and email.
            Console.SetIn(new StringReader("\nAcme\nNZ\nAnn\nLee\nann@example.com\n"));
            // Console.ReadKey throws InvalidOperationException when input is redirected, so the
            // run stops at the data consent prompt.
            Assert.Throws<InvalidOperationException>(() => ProductRegistrar.Run("odatadb", false, true));
            Assert.Equal($"{Resources.LabelProductCode} [{Resources.LabelLeaveEmptyToActivateTrial}]: {Resources.LabelCompany}: {Resources.LabelCountry}: {Resources.LabelFirstName}: {Resources.LabelLastName}: {Resources.LabelEmail}: {Resources.LabelDataConsent}", output.ToString());
            Assert.False(File.Exists("odatadb.reg.txt"));
        }

        [Fact]
        public void Job4_ResendsSavedDetailsAndPrintsServerRefusal()
        {
            File.WriteAllText("odatadb.reg.txt", SavedDetails);
            Process stub = StartStub();
            try
            {
                ProductRegistrar.Run("odatadb", false, false);
            }
            finally
            {
                // Killed in finally so the python process does not outlive a failing run.
                stub.Kill();
            }
            Assert.StartsWith("Registration refused: code ", output.ToString());
            // The stub refuses the request, and the exit code is the numeric value of
            // WebExceptionStatus.ProtocolError.
            Assert.Equal((int)WebExceptionStatus.ProtocolError, Environment.ExitCode);
            // A failed resend keeps the earlier activation on disk.
            Assert.Equal(SavedDetails, File.ReadAllText("odatadb.reg.txt"));
        }

        [Fact]
        public void FirstSubmissionIsSavedBeforeSendingAndReadBack()
        {
            ProductRegistrar first = new ProductRegistrar { CurrentProduct = ProductRegistrar.Products.DBGate };
            // The file does not exist yet in the fresh folder. The name comes from the current
            // product.
            first.LoadFromFile(first.GetRegFileName());
            first[RegistrationInfo.Options.FirstName] = "Ann";
            // The equals sign and quotes check that values survive escaping in the saved
            // key="value" format.
            first[RegistrationInfo.Options.Company] = "A=B \"Co\"";
            first[RegistrationInfo.Options.ProductCode] = first.GetDefaultProductCode();
            Process stub = StartStub();
            try
            {
                // The stub refuses, so the submission fails, yet the details must already be on
                // disk.
                Assert.False(first.SubmitRegistration());
            }
            finally
            {
                stub.Kill();
            }
            RegistrationInfo saved = new RegistrationInfo();
            saved.LoadFromFile("dbgate.reg.txt");
            // Every option must read back unchanged except ActivationResult, which is expected to
            // be null after reloading.
            foreach (RegistrationInfo.Options option in Enum.GetValues<RegistrationInfo.Options>())
                Assert.Equal(option == RegistrationInfo.Options.ActivationResult ? null : first[option], saved[option]);
        }

        // Starts stubs/registration_server.py on a free loopback port and points the tool at it.
        private static Process StartStub([CallerFilePath] string testFile = "")
        {
            // CallerFilePath is filled at compile time with this source file's path, so the script
            // is found beside the sources, not the build output.
            ProcessStartInfo info = new ProcessStartInfo("python3", Path.Combine(Path.GetDirectoryName(testFile), "..", "stubs", "registration_server.py"))
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            Process stub = Process.Start(info);
            // ReadLine blocks until the stub prints its first stdout line, which is used as the
            // URL.
            Environment.SetEnvironmentVariable("REGISTRATION_URL", stub.StandardOutput.ReadLine());
            return stub;
        }
    }
}
