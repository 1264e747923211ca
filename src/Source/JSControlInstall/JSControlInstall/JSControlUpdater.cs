/*
 * Reads one or more XML descriptor files named on the command line and, for each, creates or
 * updates a JavaScript control registration in the configuration store of a Decisions server.
 * Execute deserializes each file into JSInfoFile and runs its Validate. It then finds the target
 * registration by id, or by folder and name, and confirms through the data structure service that
 * every input and output type exists. It fills in the registration according to ControlType, packs
 * the JS file, an optional zip of the working directory and the default size into one blob, and
 * saves it with the registration. Each file is handled on its own: a validation failure or
 * exception is printed and the loop goes on to the next file.
 */
using DecisionsFramework.Design.DataStructure;
using DecisionsFramework.Design.Flow.Mapping;
using DecisionsFramework.Design.Form.JavaScriptControls;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Services.ConfigurationStorage;
using DecisionsFramework.ServiceLayer.Services.Folder;
using DecisionsFramework.ServiceLayer.Utilities;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ElementType = DecisionsFramework.ServiceLayer.Services.ConfigurationStorage.ElementType;
using DataStructureServiceClient = DecisionsFramework.Design.DataStructure.DataStructureServiceClient;

namespace Decisions.JSControlInstall
{
    public static class JSControlUpdater
    {

        /// <summary>
        /// Static, so it lives for the whole run and is shared by every descriptor file processed.
        /// It is keyed by the TypeName text exactly as written, so a type resolved for one file is
        /// not fetched again for later files.
        /// </summary>
        private static Dictionary<string, DecisionsType> typeCache = new Dictionary<string, DecisionsType>();

        #region Functionality

        internal static void Execute()
        {
            // Positional (non-dash) command line values are stored under the empty key by
            // Program.Main. For example "-updateJS a.xml b.xml" yields the files a.xml and b.xml
            // here.
            string[] files = Program.GetArguments(string.Empty);
            // Built once and reused for every file; the descriptor's root element must map to
            // JSInfoFile.
            XmlSerializer ser = new XmlSerializer(typeof(JSInfoFile));
            foreach (string file in files ?? new string[0])
            {
                Console.WriteLine();
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine($"Parsing: {file}");
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine($"----------------------------------------");
                Console.ResetColor();
                try
                {
                    using (FileStream fs = File.OpenRead(file))
                    {
                        JSInfoFile jsinfo = ser.Deserialize(fs) as JSInfoFile;
                        if (jsinfo != null)
                        {
                            // A non-empty error list skips the file before any service is
                            // contacted; the continue still runs the finally block below.
                            string[] errors = jsinfo.Validate();
                            if (errors != null && errors.Length > 0)
                            {
                                Console.ForegroundColor = ConsoleColor.Red;
                                foreach (string error in errors)
                                {
                                    Console.WriteLine(error);
                                }
                                Console.ResetColor();
                                continue;
                            }
                            // One local machine user context is used for every service call made
                            // for this file.
                            DecisionsFramework.ServiceLayer.Utilities.AbstractUserContext userContext = new DecisionsFramework.ServiceLayer.Utilities.LocalMachineUserContext();

                            Program.WriteColoredLine(ConsoleColor.Green, "Connecting to folder service...");
                            FolderServiceClient folderService = new FolderServiceClient();
                            ElementRegistration entity = null;

                            Program.WriteColoredLine(ConsoleColor.Green, "Checking if entity exists...");
                            ConfigurationStorageServiceClient configurationStorageService = new ConfigurationStorageServiceClient();
                            // The id lookup takes priority; when EntityId is blank or matches
                            // nothing, the folder path and name are used instead.
                            if (!string.IsNullOrWhiteSpace(jsinfo.EntityId))
                            {
                                entity = configurationStorageService.GetByID(userContext, jsinfo.EntityId);
                                if (entity != null)
                                {
                                    Program.WriteColoredLine(ConsoleColor.Green, "Updating entity registration...");
                                }
                            }

                            if (entity == null)
                            {
                                DecisionsFramework.ServiceLayer.Services.Folder.Folder folder = folderService.GetFolderByPath(userContext, jsinfo.EntityPath);
                                if (folder == null)
                                    throw new InvalidOperationException($"Folder '{jsinfo.EntityPath}' not found.");
                                // Searches only the folder resolved from EntityPath, matching on
                                // EntityName.
                                ElementRegistration[] entities = configurationStorageService.FindConfigurationsInFolderByName(userContext, folder.FolderID, jsinfo.EntityName);
                                if (entities != null && entities.Length > 0)
                                {
                                    Program.WriteColoredLine(ConsoleColor.Yellow,
                                        $"Found {entities.Length} entities matching specified name.");
                                    Program.WriteColoredLine(ConsoleColor.Green, "Updating entity registration...");
                                    // When several registrations share the name, only the first
                                    // returned one is updated and the rest are left as they are.
                                    entity = entities[0];
                                }
                                else
                                {
                                    Program.WriteColoredLine(ConsoleColor.Green, "Creating entity registration...");
                                    // A new registration gets a fresh GUID as its id and is placed
                                    // in the folder found above.
                                    entity = new ElementRegistration();
                                    entity.ComponentRegistrationId = Guid.NewGuid().ToString();
                                    entity.EntityFolderID = folder.FolderID;
                                }
                            }

                            // Resolves every input and output type before the registration is
                            // touched, so an unknown type aborts the file with nothing saved.
                            if ((jsinfo.Inputs != null && jsinfo.Inputs.Length > 0) ||
                                (jsinfo.Outputs != null && jsinfo.Outputs.Length > 0))
                            {
                                Program.WriteColoredLine(ConsoleColor.Green, "Checking input/output data types...");
                                DataStructureServiceClient dataStructureService = new DataStructureServiceClient();
                                foreach (JSInfoFileData data in (jsinfo.Inputs??new JSInfoFileData[0]).Concat(jsinfo.Outputs??new JSInfoFileData[0]))
                                {
                                    string typeName = data.TypeName;
                                    // Also makes a type name repeated within one file harmless,
                                    // since the second occurrence is skipped instead of hitting
                                    // Add with a duplicate key.
                                    if (typeCache.ContainsKey(typeName))
                                        continue;
                                    DecisionsType type = dataStructureService.GetDecisionsTypeByFullName(userContext, typeName);
                                    if (type == null)
                                        throw new InvalidOperationException($"Type '{data.TypeName}' not found.");
                                    typeCache.Add(typeName, type);
                                }
                            }

                            // Depends on the loop above having cached every TypeName used in
                            // Inputs and Outputs; a null array converts to an empty
                            // DataDescription array.
                            Func<JSInfoFileData[], DataDescription[]> convertJsInfo = delegate (JSInfoFileData[] data)
                            {
                                return
                                    (data??new JSInfoFileData[0]).Select(
                                        d => new DataDescription(typeCache[d.TypeName], d.Name, d.IsList,
                                            d.CanBeNull, d.ReadOnly)).ToArray();
                            };

                            Program.WriteColoredLine(ConsoleColor.Green, "Preparing element registration...");
                            // Name and EntityName are both overwritten from the descriptor, also
                            // when an existing registration is being updated.
                            entity.Name = entity.EntityName = jsinfo.EntityName;
                            entity.ClassName = jsinfo.JSClassName;
                            // An action control has a single "Completed" outcome carrying the
                            // Outputs, or the Inputs again when Outputs is null; an empty Outputs
                            // array is not null and gives an outcome with no data.
                            if (jsinfo.ControlType == CreateJSControlAction.CreateJSControlObjectType.ActionControl)
                            {
                                entity.ElementAttribute = new ElementType[] { ElementType.JavaScriptAction };
                                entity.SubElementType = string.Empty;
                                entity.InputData = convertJsInfo(jsinfo.Inputs);
                                entity.OutcomeData = new OutcomeScenarioData[]
                                {
                                    new OutcomeScenarioData("Completed",
                                        jsinfo.Outputs == null
                                            ? convertJsInfo(jsinfo.Inputs)
                                            : convertJsInfo(jsinfo.Outputs))
                                };
                            }
                            else if (jsinfo.ControlType == CreateJSControlAction.CreateJSControlObjectType.FlowControl)
                            {
                                entity.ElementAttribute = new ElementType[] { ElementType.JavaScriptFlow };
                                entity.SubElementType = string.Empty;
                                entity.InputData = convertJsInfo(jsinfo.Inputs);
                                // Each comma-separated path becomes one outcome, trimmed, with
                                // blanks dropped: "Yes, No,," gives the two outcomes "Yes" and
                                // "No". Validate guarantees OutcomePaths is non-blank for this
                                // type.
                                entity.OutcomeData =
                                    jsinfo.OutcomePaths.Split(',')
                                        .Select(p => p.Trim())
                                        .Where(p => !string.IsNullOrWhiteSpace(p))
                                        .Select(p => new OutcomeScenarioData(p))
                                        .ToArray();
                            }
                            else if (jsinfo.ControlType == CreateJSControlAction.CreateJSControlObjectType.Control)
                            {
                                // Plain controls set only the element type; InputData and
                                // OutcomeData are not assigned, so an existing registration keeps
                                // whatever it already had.
                                entity.ElementAttribute = new ElementType[] { ElementType.JavaScriptElement };
                                entity.SubElementType = string.Empty;
                            }
                            else if (jsinfo.ControlType == CreateJSControlAction.CreateJSControlObjectType.Script)
                            {
                                // Scripts and style sheets share one element type and are told
                                // apart only by SubElementType.
                                entity.ElementAttribute = new ElementType[] { ElementType.JavaScriptFile };
                                entity.SubElementType = "script";
                            }
                            else if (jsinfo.ControlType == CreateJSControlAction.CreateJSControlObjectType.StyleSheet)
                            {
                                entity.ElementAttribute = new ElementType[] { ElementType.JavaScriptFile }; 
                                entity.SubElementType = "style"; 
                            }

                            Program.WriteColoredLine(ConsoleColor.Green, "Preparing java script file buffer...");
                            // A relative path resolves against the current directory; a missing
                            // file makes ReadAllBytes throw, which the catch below reports.
                            byte[] jsFileData = File.ReadAllBytes(jsinfo.JSFilePath);
                            if (jsFileData == null || jsFileData.Length == 0)
                            {
                                throw new InvalidOperationException($"File '{jsinfo.JSFilePath}' was not found or was empty.");
                            }

                            byte[] artifactFileData = null;
                            // The archive is taken from the current working directory, not from
                            // the folder holding the JS file.
                            if (jsinfo.AttachArtifacts)
                            {
                                Program.WriteColoredLine(ConsoleColor.Green, "Preparing artifacts zip...");
                                Program.WriteColoredLine(ConsoleColor.Gray, "Archiving {0}...", Directory.GetCurrentDirectory());
                                using (MemoryStream artifactStream = new MemoryStream())
                                {
                                    FastZip fz = new FastZip();
                                    // Recurses through subdirectories, leaving out .dll and .pdb
                                    // files and directories matching obj or bin.
                                    fz.CreateZip(artifactStream, Directory.GetCurrentDirectory(), true, @"-\.dll$;-\.pdb$", @"-obj;-bin;");
                                    artifactFileData = artifactStream.ToArray();
                                }
                                Program.WriteColoredLine(ConsoleColor.Gray, $"Created a {artifactFileData.Length} bytes zip.");
                            }

                            Program.WriteColoredLine(ConsoleColor.Green, "Preparing element registration data...");
                            JSControlStoredData dataObject = new JSControlStoredData();
                            dataObject.DefaultWidth = jsinfo.DefaultWidth;
                            dataObject.DefaultHeight = jsinfo.DefaultHeight;
                            dataObject.ArtifactsFileData = artifactFileData;
                            dataObject.JSFileData = jsFileData;
                            // Width, height, JS bytes and the optional artifact zip are combined
                            // into the single byte blob that is stored with the registration.
                            byte[] blob = JSControlUtils.GetDataToStore(dataObject);
                            Program.WriteColoredLine(ConsoleColor.Gray, $"Element registration data has {blob.Length} bytes.");

                            Program.WriteColoredLine(ConsoleColor.Green, "Saving element registration...");
                            // The registration and its blob are saved in one call; this is the
                            // only write to the server for the file.
                            configurationStorageService.SaveWithConfigurationData(userContext, entity, blob);
                            Console.WriteLine();
                            Console.WriteLine();
                            Program.WriteColoredLine(ConsoleColor.Yellow, $"Element registration '{entity.ComponentRegistrationId}' saved.");
                            Console.WriteLine();
                        }
                        else
                        {
                            // Raised when deserialization yields no JSInfoFile, so the catch below
                            // reports it like any other failure.
                            throw new InvalidOperationException("JSInfoFile structure not found in the input file.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from lookup, type checks, file reading, zipping or saving is
                    // printed in full and the loop moves on to the next file.
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.WriteLine(ex.ToString());
                    Console.ResetColor();
                }
                finally
                {
                    // Runs for every file, including skipped and failed ones, to keep each file's
                    // output separated.
                    Console.WriteLine();
                    Console.WriteLine();
                }
            }
        }
        #endregion

    }

    /// <summary>
    /// Shape of the XML descriptor read by Execute; element names follow the property names, with
    /// inputs and outputs wrapped as Inputs/Input and Outputs/Output.
    /// </summary>
    public sealed class JSInfoFile
    {
        public string EntityId { get; set; }
        public string EntityName { get; set; }
        public string EntityPath { get; set; }

        public string JSFilePath { get; set; }
        public bool AttachArtifacts { get; set; } = false;

        /// <summary>
        /// Applied when the descriptor omits the element; Validate rejects zero or negative values.
        /// </summary>
        public int DefaultWidth { get; set; } = 200;
        public int DefaultHeight { get; set; } = 200;

        public CreateJSControlAction.CreateJSControlObjectType ControlType { get; set; }
        public string JSClassName { get; set; }
        [XmlArray("Inputs")]
        [XmlArrayItem("Input")]
        public JSInfoFileData[] Inputs { get; set; }
        [XmlArray("Outputs")]
        [XmlArrayItem("Output")]
        public JSInfoFileData[] Outputs { get; set; }
        public string OutcomePaths { get; set; }

        /// <summary>
        /// Collects every problem instead of stopping at the first, so a caller sees all errors at
        /// once; an empty array means valid.
        /// </summary>
        public string[] Validate()
        {
            List<string> errorMessages = new List<string>();
            // EntityPath is required only when there is no EntityId to look the registration up
            // by.
            if (string.IsNullOrWhiteSpace(EntityId))
            {
                if (string.IsNullOrWhiteSpace(EntityPath))
                {
                    errorMessages.Add("You must specify the entity path.");
                }
            }
            if (string.IsNullOrWhiteSpace(EntityName))
            {
                errorMessages.Add("You must specify an entity name.");
            }

            if (string.IsNullOrWhiteSpace(JSFilePath))
            {
                errorMessages.Add("You must specify at least one JS file to upload.");
            }
            

            // Scripts and style sheets are exempt because no class is instantiated for them.
            if (string.IsNullOrWhiteSpace(JSClassName)
                && ControlType != CreateJSControlAction.CreateJSControlObjectType.Script
                && ControlType != CreateJSControlAction.CreateJSControlObjectType.StyleSheet)
            {
                errorMessages.Add("You must specify the JS Class Name to be instantiated.");
            }
            // Only flow controls take their outcomes from OutcomePaths; action controls always get
            // a fixed "Completed" outcome.
            if (string.IsNullOrWhiteSpace(OutcomePaths)
                && ControlType == CreateJSControlAction.CreateJSControlObjectType.FlowControl)
            {
                errorMessages.Add("You must specify at least one outcome path for this action control.");
            }
            if(!(DefaultWidth > 0))
            {
                errorMessages.Add("You must specify a positive non-zero width.");
            }
            if (!(DefaultHeight > 0))
            {
                errorMessages.Add("You must specify a positive non-zero height.");
            }

            // Nested errors are prefixed with the zero-based position, e.g. "Input 0: Data name
            // cannot be empty."
            if (Inputs != null && Inputs.Length > 0)
            {
                for (int i = 0; i < Inputs.Length; i++)
                {
                    string[] inputErrors = Inputs[i].Validate();
                    if (inputErrors == null || inputErrors.Length == 0)
                        continue;
                    foreach (string inputError in inputErrors)
                    {
                        errorMessages.Add($"Input {i}: {inputError}");
                    }
                }
            }
            if (Outputs != null && Outputs.Length > 0)
            {
                for (int i = 0; i < Outputs.Length; i++)
                {
                    string[] outputErrors = Outputs[i].Validate();
                    if (outputErrors == null || outputErrors.Length == 0)
                        continue;
                    foreach (string outputError in outputErrors)
                    {
                        errorMessages.Add($"Output {i}: {outputError}");
                    }
                }
            }
            return errorMessages.ToArray();
        }
    }

    /// <summary>
    /// One input or output value of a control; TypeName must be a full type name that the data
    /// structure service can resolve.
    /// </summary>
    public sealed class JSInfoFileData
    {
        public string Name { get; set; }
        public string TypeName { get; set; }
        public bool IsList { get; set; } = false;
        public bool CanBeNull { get; set; } = true;
        public bool ReadOnly { get; set; } = false;

        /// <summary>
        /// Checks only that Name and TypeName are non-blank; whether the type exists is checked
        /// later in Execute.
        /// </summary>
        public string[] Validate()
        {
            List<string> errorMessages = new List<string>();
            if (string.IsNullOrWhiteSpace(Name))
            {
                errorMessages.Add("Data name cannot be empty.");
            }
            if (string.IsNullOrWhiteSpace(TypeName))
            {
                errorMessages.Add("Type name must be specified.");
            }
            return errorMessages.ToArray();
        }
    }
}
