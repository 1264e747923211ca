// Stand-in for the Decisions platform (its client library and the server behind it), not the product's code.
// The "server" keeps its state in a data folder on this machine: DECISIONS_DATA, else DecisionsData in the temp folder.
using System;
using System.IO;
using System.Reflection;
using DecisionsFramework.Net;

namespace DecisionsFramework.Net
{
    public enum BindingType
    {
        WebHTTP
    }
}

namespace DecisionsFramework.ServiceLayer.Services.ServiceManagement
{
    public sealed class ServiceClientFactory
    {
        private static ServiceClientFactory instance;

        public string Url { get; private set; }
        public string DataFolder { get; private set; }

        public static void Setup(string url, BindingType bindingType)
        {
            instance = new ServiceClientFactory();
            instance.Url = url;
            instance.DataFolder = Environment.GetEnvironmentVariable("DECISIONS_DATA") ?? Path.Combine(Path.GetTempPath(), "DecisionsData");
        }

        public static ServiceClientFactory GetInstance()
        {
            return instance;
        }
    }
}

namespace DecisionsFramework
{
    public sealed class DynamicKnownTypes
    {
        private static readonly DynamicKnownTypes instance = new DynamicKnownTypes();

        public static DynamicKnownTypes GetInstance()
        {
            return instance;
        }

        public void Initialize(string folder)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            foreach (string dll in Directory.GetFiles(folder, "*.dll"))
            {
                Assembly.LoadFrom(dll);
            }
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Utilities
{
    public abstract class AbstractUserContext
    {
    }

    public sealed class LocalMachineUserContext : AbstractUserContext
    {
    }
}
