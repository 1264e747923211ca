/*
 * Drives the installer's -updateJS command end to end. Each test writes JSInfoFile descriptions
 * into a temporary working folder, runs the program's entry point on them, and inspects the
 * registrations and data files left in the JS Controls folder of a temporary data folder. The
 * constructor points DECISIONS_DATA at that data folder and makes the working folder current, so
 * relative paths such as hello.js resolve there. Dispose undoes both and deletes the two folders.
 * Run captures everything the program prints, which is how the tests see the errors it reports for
 * bad files while it goes on with the rest.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace Decisions.JSControlInstall.Tests
{
    // One class, so that no two tests share the environment variable, the current directory or the console at once.
    public sealed class UpdateJSTests : IDisposable
    {
        /// <summary>
        /// Written as hello.js and later compared byte for byte with the stored JSFileData as
        /// UTF-8.
        /// </summary>
        private const string JSFile = "class Hello {}";
        /// <summary>
        /// One input, Greeting of type System.String; the first test expects it both as the input
        /// and as the output of the Completed outcome.
        /// </summary>
        private const string StringInput = "<Inputs><Input><Name>Greeting</Name><TypeName>System.String</TypeName></Input></Inputs>";

        /// <summary>
        /// Field initializers run before the constructor body, so these capture the directory and
        /// variable before they change. If the variable was unset, oldData is null and restoring it
        /// in Dispose removes the variable again.
        /// </summary>
        private readonly string oldDirectory = Directory.GetCurrentDirectory();
        private readonly string oldData = Environment.GetEnvironmentVariable("DECISIONS_DATA");
        /// <summary>
        /// Inputs and saved data live in separate folders, so Saved sees only what the program
        /// wrote.
        /// </summary>
        private readonly string work = Directory.CreateTempSubdirectory().FullName;
        private readonly string data = Directory.CreateTempSubdirectory().FullName;
        private readonly string folder;

        public UpdateJSTests()
        {
            // Must exist before any run, since a path with no folder under the data folder is
            // reported as not found and nothing is saved.
            folder = Directory.CreateDirectory(Path.Combine(data, "Designer Folders", "JS Controls")).FullName;
            // The program takes its data folder from DECISIONS_DATA, so every save lands in the
            // temporary folder.
            Environment.SetEnvironmentVariable("DECISIONS_DATA", data);
            Directory.SetCurrentDirectory(work);
            // Relative to the current directory, so it has to come after SetCurrentDirectory.
            File.WriteAllText("hello.js", JSFile);
        }

        public void Dispose()
        {
            // Leaves the work folder first, because deleting the process's current directory can
            // fail on Windows.
            Directory.SetCurrentDirectory(oldDirectory);
            Environment.SetEnvironmentVariable("DECISIONS_DATA", oldData);
            Directory.Delete(work, true);
            Directory.Delete(data, true);
        }

        #region Helpers

        /// <summary>
        /// JSFilePath and the class name are fixed. The more argument is pasted raw inside the root
        /// element for inputs, outcome paths, an EntityId or AttachArtifacts. Name and path go in
        /// unescaped, and an empty path gives an empty EntityPath element.
        /// </summary>
        private static void Write(string file, string name, string controlType, string more, string path = "Designer Folders/JS Controls")
        {
            File.WriteAllText(file, $"<JSInfoFile><EntityName>{name}</EntityName><EntityPath>{path}</EntityPath><JSFilePath>hello.js</JSFilePath>"
                + $"<ControlType>{controlType}</ControlType><JSClassName>Hello</JSClassName>{more}</JSInfoFile>");
        }

        private static string Run(params string[] files)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main takes one string array, so the array is wrapped in an object array to
                // arrive as that single argument. An exception from Main comes out wrapped in
                // TargetInvocationException.
                typeof(JSInfoFile).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "-updateJS" }.Concat(files).ToArray() });
            }
            finally
            {
                // Restores the console even when the program throws, so later output is not lost
                // in the StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private XElement[] Saved()
        {
            // Only .xml files count, so the .data files beside them are ignored.
            return Directory.GetFiles(folder, "*.xml").Select(f => XDocument.Load(f).Root).ToArray();
        }

        private XElement Saved(string name)
        {
            // Throws unless exactly one saved registration has this name.
            return Saved().Single(r => (string)r.Element("EntityName") == name);
        }

        private byte[] StoredBytes(XElement registration, string element)
        {
            // The data file is named after the registration id. XmlSerializer writes byte arrays
            // as base64 text, hence the decode.
            XElement stored = XDocument.Load(Path.Combine(folder, registration.Element("ComponentRegistrationId").Value + ".data")).Root;
            return Convert.FromBase64String(stored.Element(element).Value);
        }
        #endregion

        [Fact]
        public void InstallsAnActionControl()
        {
            Write("action.xml", "Hello", "ActionControl", StringInput);

            // A dashed flag as the last argument is a flag, not a file.
            string output = Run("action.xml", "-verbose");

            // Output is checked as well, because a caught exception may only be printed.
            Assert.DoesNotContain("Exception", output);
            XElement registration = Assert.Single(Saved());
            Assert.Equal("JavaScriptAction", registration.Element("ElementAttribute").Element("ElementType").Value);
            Assert.Equal("Hello", registration.Element("ClassName").Value);
            XElement input = registration.Element("InputData").Element("DataDescription");
            Assert.Equal("Greeting", input.Element("Name").Value);
            Assert.Equal("System.String", input.Element("Type").Element("FullName").Value);
            XElement outcome = registration.Element("OutcomeData").Element("OutcomeScenarioData");
            Assert.Equal("Completed", outcome.Element("Name").Value);
            Assert.Equal("Greeting", outcome.Element("OutputData").Element("DataDescription").Element("Name").Value);
            Assert.Equal(Encoding.UTF8.GetBytes(JSFile), StoredBytes(registration, "JSFileData"));
        }

        [Fact]
        public void UpdatesTheSameRegistrationByNameAndById()
        {
            Write("action.xml", "Hello", "ActionControl", StringInput);
            Run("action.xml");
            string id = Assert.Single(Saved()).Element("ComponentRegistrationId").Value;

            // Same name in the same folder with a different type, so the existing registration is
            // updated in place and turns into a JavaScriptElement.
            Write("action.xml", "Hello", "Control", string.Empty);
            Run("action.xml");
            Assert.Equal("JavaScriptElement", Assert.Single(Saved()).Element("ElementAttribute").Element("ElementType").Value);
            // The path is empty, so only the EntityId can find the registration. The id is kept
            // while the name changes to Renamed.
            Write("byid.xml", "Renamed", "ActionControl", $"<EntityId>{id}</EntityId>", string.Empty);
            Run("byid.xml");

            XElement registration = Assert.Single(Saved());
            Assert.Equal(id, registration.Element("ComponentRegistrationId").Value);
            Assert.Equal("Renamed", registration.Element("EntityName").Value);
        }

        [Fact]
        public void GivesEachControlTypeItsElementTypeAndOutcomes()
        {
            // Expects the entries to be trimmed and the empty ones dropped: "Yes, No,," gives Yes
            // and No.
            Write("flow.xml", "Flow", "FlowControl", "<OutcomePaths>Yes, No,,</OutcomePaths>");
            Write("script.xml", "Script", "Script", string.Empty);
            Write("style.xml", "Style", "StyleSheet", string.Empty);

            Run("flow.xml", "script.xml", "style.xml");

            XElement flow = Saved("Flow");
            Assert.Equal("JavaScriptFlow", flow.Element("ElementAttribute").Element("ElementType").Value);
            Assert.Equal(new[] { "Yes", "No" }, flow.Element("OutcomeData").Elements().Select(o => o.Element("Name").Value));
            // Script and StyleSheet both become JavaScriptFile, told apart only by SubElementType.
            foreach ((string name, string subElementType) in new[] { ("Script", "script"), ("Style", "style") })
            {
                XElement registration = Saved(name);
                Assert.Equal("JavaScriptFile", registration.Element("ElementAttribute").Element("ElementType").Value);
                Assert.Equal(subElementType, registration.Element("SubElementType").Value);
            }
        }

        [Fact]
        public void ReportsInvalidFilesAndGoesOnWithTheNext()
        {
            Write("noname.xml", string.Empty, "ActionControl", string.Empty);
            Write("nooutcomes.xml", "Flow", "FlowControl", string.Empty);
            Write("good.xml", "Good", "Control", string.Empty);

            string output = Run("noname.xml", "nooutcomes.xml", "good.xml");

            Assert.Contains("You must specify an entity name.", output);
            Assert.Contains("You must specify at least one outcome path for this action control.", output);
            // Two failures before it still leave the last file processed and saved.
            Assert.Equal("Good", Assert.Single(Saved()).Element("EntityName").Value);
        }

        [Fact]
        public void ReportsAMissingFolderOrTypeAndSavesNothing()
        {
            Write("nofolder.xml", "Hello", "Control", string.Empty, "Nowhere");
            // Uses the default path, which exists, so this file fails only on the unknown type.
            Write("notype.xml", "Hello", "ActionControl", "<Inputs><Input><Name>X</Name><TypeName>No.Such.Type</TypeName></Input></Inputs>");

            string output = Run("nofolder.xml", "notype.xml");

            Assert.Contains("Folder 'Nowhere' not found.", output);
            Assert.Contains("Type 'No.Such.Type' not found.", output);
            // Checks all files, so neither an .xml nor a .data file may be left behind.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void AttachesTheCurrentDirectoryWithoutBuildOutput()
        {
            // A folder whose name has braces, as GUID-named folders do.
            Directory.SetCurrentDirectory(Directory.CreateDirectory("{control}").FullName);
            // The current directory changed, so the relative hello.js must exist here too.
            File.WriteAllText("hello.js", JSFile);
            Directory.CreateDirectory("bin");
            Directory.CreateDirectory("obj");
            File.WriteAllText(Path.Combine("bin", "out.txt"), "x");
            File.WriteAllText(Path.Combine("obj", "out.txt"), "x");
            File.WriteAllText("library.dll", "x");
            // AttachArtifacts makes the program zip the current directory into ArtifactsFileData.
            Write("action.xml", "Hello", "Control", "<AttachArtifacts>true</AttachArtifacts>");

            Run("action.xml");

            using (ZipArchive zip = new ZipArchive(new MemoryStream(StoredBytes(Assert.Single(Saved()), "ArtifactsFileData"))))
            {
                string[] entries = zip.Entries.Select(e => e.FullName).ToArray();
                Assert.Contains("hello.js", entries);
                // Zip entry names use forward slashes. The bin and obj folders and .dll files must
                // all be left out.
                Assert.DoesNotContain(entries, e => e.StartsWith("bin/") || e.StartsWith("obj/") || e.EndsWith(".dll"));
            }
        }
    }
}
