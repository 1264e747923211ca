/*
 * Parses the command line into named arguments, points the Decisions service client factory at a
 * local server and runs JSControlUpdater when the first argument is updateJS. Parsed values are
 * kept in static fields that GetArguments and GetSingleArgument read, so Main fills them before
 * any command runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DecisionsFramework;
using DecisionsFramework.ServiceLayer.Utilities;
using Decisions.JSControlInstall;
using DecisionsFramework.ServiceLayer.Services.ServiceManagement;
using DecisionsFramework.Net;

namespace Decisions.JSControlInstall
{
    internal static class Program
    {
        #region Properties

        /// <summary>
        /// Option name mapped to its values in arrival order; positional values are stored under
        /// the empty key.
        /// </summary>
        static Dictionary<string, List<string>> arguments;
        /// <summary>
        /// Distinct option names in first-seen order; its first entry selects the command.
        /// </summary>
        static List<string> argumentOrder;
        #endregion

        #region Main Entry Point

        private static void Main(string[] rawArgs)
        {
            Dictionary<string, List<string>> args = new Dictionary<string, List<string>>();
            List<string> argOrder = new List<string>();
            rawArgs = rawArgs ?? new string[0];

            Action<Dictionary<string, List<string>>, List<string>, string, string> addArg = delegate(Dictionary<string, List<string>> d, List<string> o, string k, string v)
            {
                // Spaces, tabs and dashes are trimmed from both ends, so "--file" and "-file"
                // share the key "file".
                k = (k ?? string.Empty).Trim(' ', '\t', '-');
                if (d.ContainsKey(k))
                {
                    args[k].Add(v);
                }
                else
                {
                    args[k] = new List<string> { v };
                }
                if (!o.Contains(k))
                {
                    o.Add(k);
                }
            };
            
            for (int i = 0; i < rawArgs.Length; i++)
            {
                string value = rawArgs[i] ?? string.Empty;
                if (value.StartsWith("-"))
                {
                    // A dash option in first or last position takes an empty value; for "-updateJS
                    // a.xml" the command gets "" and a.xml becomes positional.
                    if (i == 0 || i + 1 == rawArgs.Length)
                    {
                        addArg(args, argOrder, value, "");
                    }
                    else
                    {
                        // Any other dash option consumes the following argument as its value, even
                        // if that argument also starts with a dash.
                        string nextArg = rawArgs[++i] ?? string.Empty;
                        addArg(args, argOrder, value, nextArg);
                    }
                }
                else
                {
                    addArg(args, argOrder, string.Empty, value);
                }
            }

            arguments = args;
            argumentOrder = argOrder;
            
            // Runs before any command so the service clients used by JSControlUpdater are
            // configured.
            Init();

            if (argumentOrder.Count > 0)
            {
                string action = argumentOrder[0];
                // The command name is removed from the order list; only "updateJS" is acted on and
                // any other first argument does nothing.
                argumentOrder = argumentOrder.Skip(1).ToList();
                if (action == "updateJS")
                {
                    JSControlUpdater.Execute();
                }
            }
        }

        private static void Init()
        {
            ServiceClientFactory.Setup("http://localhost/decisions/Primary/API/ServiceFetcher", BindingType.WebHTTP);
            ServiceClientFactory.GetInstance();
            // Loads known types from the Libraries folder under the application base directory.
            DynamicKnownTypes.GetInstance().Initialize(Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, "Libraries"));
        }
        #endregion

        #region Commands
        internal static string GetSingleArgument(string key)
        {
            if (arguments != null && arguments.ContainsKey(key))
            {
                return arguments[key].FirstOrDefault();                
            }
            return string.Empty;
        }

        internal static string[] GetArguments(string key)
        {
            if (arguments != null && arguments.ContainsKey(key))
            {
                return arguments[key].ToArray();                
            }
            return new string[0];
        }
        #endregion

        
        #region Console Printing
        /// <summary>
        /// line is a composite format string filled from args; the color is reset after each line.
        /// </summary>
        internal static void WriteColoredLine(ConsoleColor color, string line, params string[] args)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(line, args);
            Console.ResetColor();
        }
        #endregion
    }
}
