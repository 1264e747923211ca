// Stand-in for the Decisions platform's folder and configuration storage services, not the product's code.
// A folder is a directory under the data folder; a registration is saved there as <id>.xml with its data as <id>.data.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DecisionsFramework.Design.Flow.Mapping;
using DecisionsFramework.ServiceLayer.Services.ConfigurationStorage;
using DecisionsFramework.ServiceLayer.Services.ServiceManagement;
using DecisionsFramework.ServiceLayer.Utilities;

namespace DecisionsFramework.ServiceLayer
{
    public sealed class ElementRegistration
    {
        public string ComponentRegistrationId { get; set; }
        public string EntityFolderID { get; set; }
        public string Name { get; set; }
        public string EntityName { get; set; }
        public string ClassName { get; set; }
        public ElementType[] ElementAttribute { get; set; }
        public string SubElementType { get; set; }
        public DataDescription[] InputData { get; set; }
        public OutcomeScenarioData[] OutcomeData { get; set; }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Folder
{
    public sealed class Folder
    {
        public string FolderID { get; set; }
    }

    public sealed class FolderServiceClient
    {
        public Folder GetFolderByPath(AbstractUserContext userContext, string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(Path.Combine(ServiceClientFactory.GetInstance().DataFolder, path)))
            {
                return null;
            }
            return new Folder { FolderID = path };
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.ConfigurationStorage
{
    public enum ElementType
    {
        JavaScriptElement,
        JavaScriptAction,
        JavaScriptFlow,
        JavaScriptFile
    }

    public sealed class ConfigurationStorageServiceClient
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(ElementRegistration));

        private static string DataFolder
        {
            get { return ServiceClientFactory.GetInstance().DataFolder; }
        }

        public void SaveWithConfigurationData(AbstractUserContext userContext, ElementRegistration registration, byte[] data)
        {
            string path = Path.Combine(DataFolder, registration.EntityFolderID, registration.ComponentRegistrationId);
            using (FileStream fs = File.Create(path + ".xml"))
            {
                serializer.Serialize(fs, registration);
            }
            File.WriteAllBytes(path + ".data", data);
        }

        public ElementRegistration GetByID(AbstractUserContext userContext, string id)
        {
            return Read(Directory.GetFiles(DataFolder, id + ".xml", SearchOption.AllDirectories)).FirstOrDefault();
        }

        public ElementRegistration[] FindConfigurationsInFolderByName(AbstractUserContext userContext, string folderId, string name)
        {
            return Read(Directory.GetFiles(Path.Combine(DataFolder, folderId), "*.xml")).Where(r => r.EntityName == name).ToArray();
        }

        private static IEnumerable<ElementRegistration> Read(string[] files)
        {
            foreach (string file in files)
            {
                using (FileStream fs = File.OpenRead(file))
                {
                    yield return (ElementRegistration)serializer.Deserialize(fs);
                }
            }
        }
    }
}
