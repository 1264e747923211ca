// Stand-in for the Decisions platform's design types and data structure service, not the product's code.
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DecisionsFramework.Design.DataStructure;
using DecisionsFramework.ServiceLayer.Utilities;

namespace DecisionsFramework.Design.DataStructure
{
    public sealed class DecisionsType
    {
        public string FullName { get; set; }
    }

    public sealed class DataStructureServiceClient
    {
        public DecisionsType GetDecisionsTypeByFullName(AbstractUserContext userContext, string fullName)
        {
            if (!AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetType(fullName) != null))
            {
                return null;
            }
            return new DecisionsType { FullName = fullName };
        }
    }
}

namespace DecisionsFramework.Design.Flow.Mapping
{
    public sealed class DataDescription
    {
        public DataDescription()
        {
        }

        public DataDescription(DecisionsType type, string name, bool isList, bool canBeNull, bool readOnly)
        {
            Type = type;
            Name = name;
            IsList = isList;
            CanBeNull = canBeNull;
            ReadOnly = readOnly;
        }

        public DecisionsType Type { get; set; }
        public string Name { get; set; }
        public bool IsList { get; set; }
        public bool CanBeNull { get; set; }
        public bool ReadOnly { get; set; }
    }

    public sealed class OutcomeScenarioData
    {
        public OutcomeScenarioData()
        {
        }

        public OutcomeScenarioData(string name) : this(name, new DataDescription[0])
        {
        }

        public OutcomeScenarioData(string name, DataDescription[] outputs)
        {
            Name = name;
            OutputData = outputs;
        }

        public string Name { get; set; }
        public DataDescription[] OutputData { get; set; }
    }
}

namespace DecisionsFramework.Design.Form.JavaScriptControls
{
    public static class CreateJSControlAction
    {
        public enum CreateJSControlObjectType
        {
            Control,
            ActionControl,
            FlowControl,
            Script,
            StyleSheet
        }
    }

    public sealed class JSControlStoredData
    {
        public int DefaultWidth { get; set; }
        public int DefaultHeight { get; set; }
        public byte[] JSFileData { get; set; }
        public byte[] ArtifactsFileData { get; set; }
    }

    public static class JSControlUtils
    {
        public static byte[] GetDataToStore(JSControlStoredData data)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new XmlSerializer(typeof(JSControlStoredData)).Serialize(stream, data);
                return stream.ToArray();
            }
        }
    }
}
