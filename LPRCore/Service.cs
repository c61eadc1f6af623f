/*
 * Hosts the whole process. Main builds the single Service, and Run loads the XML configuration and
 * the plug-in assemblies, then lets each plug-in rewrite the configuration with XSLT. It then
 * deserializes each Module element into a Module subclass, wires output pins to input pins, starts
 * every module and blocks until a stop is requested. Additions to iModules, and the reads of it in
 * StopSystemAsync and in Main's finally block, take a lock on it, because Ctrl+C and SIGINT call
 * StopSystemAsync from other threads. Stopping happens in two phases: StopSystemAsync only begins
 * the stop and releases Run's wait, and Main then calls Stop on each module in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Xml.Xsl;
using log4net;
using log4net.Config;
using LPRCore.PluginManager;
using Mono.Unix;
using Mono.Unix.Native;

namespace LPRCore
{
    /// <summary>
    /// The program: reads the configuration, loads the plug-ins, creates and connects the
    /// modules, runs them until Ctrl+C or StopSystemAsync, then stops them all.
    /// </summary>
    public class Service
    {
        /// <summary>
        /// Namespace of the xsi:type attribute, which names the Module subclass that each Module
        /// element deserializes to.
        /// </summary>
        private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
        private static readonly ILog log = LogManager.GetLogger(typeof(Service));

        /// <summary>
        /// Modules in configuration order; Main stops them in reverse, so modules created later
        /// stop first.
        /// </summary>
        private readonly List<Module> iModules = new List<Module>();
        /// <summary>
        /// Set by StopSystemAsync; Run polls it to leave its wait loop.
        /// </summary>
        private readonly ManualResetEvent iStopRequested = new ManualResetEvent(false);

        /// <summary>
        /// Set once by Main, before Run starts.
        /// </summary>
        public static Service MainInstance { get; private set; }

        /// <summary>
        /// args[0] is the path of the configuration file. Returns 0 after a stop, 1 when the
        /// start fails.
        /// </summary>
        public static int Main(string[] args)
        {
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Service).Assembly));
            Service service = MainInstance = new Service();
            // Cancel = true keeps Ctrl+C from ending the process, so Run returns normally and the
            // finally block still stops the modules.
            ConsoleCancelEventHandler cancel = (sender, e) => { e.Cancel = true; service.StopSystemAsync(); };
            Console.CancelKeyPress += cancel;
            try
            {
                // A missing argument throws IndexOutOfRangeException here, inside the try, so it
                // is logged and Main returns 1 like any other start failure.
                service.Run(args[0]);
                return 0;
            }
            catch (Exception ex)
            {
                // Only the message and the inner exception are logged; ex's own stack trace is not
                // passed.
                log.Fatal(ex.Message, ex.InnerException);
                return 1;
            }
            finally
            {
                // The handler is removed first, so a late Ctrl+C cannot call StopSystemAsync
                // during the shutdown below.
                Console.CancelKeyPress -= cancel;
                Module[] modules;
                lock (service.iModules)
                {
                    // The copy is taken under the lock so that Stop runs without holding it; this
                    // happens after a normal stop and also after a failure part-way through Run.
                    modules = service.iModules.ToArray();
                }
                // With modules A, B, C in the configuration, C stops first and A last.
                foreach (var m in modules.Reverse())
                {
                    m.Stop();
                }
                log.Info("LPRCore stopped.");
            }
        }

        /// <summary>
        /// Marks every module Stopping at once and lets Main stop them on its own thread.
        /// </summary>
        public void StopSystemAsync()
        {
            lock (iModules)
            {
                foreach (var m in iModules)
                {
                    // BeginStop only marks each module; the blocking Stop calls happen later, on
                    // Main's thread.
                    m.BeginStop(Module.States.Stopped);
                }
            }
            // Setting the event is what lets Run leave its loop and return to Main.
            iStopRequested.Set();
        }

        private void Run(string path)
        {
            XDocument config = XDocument.Load(path);
            // Each CompatibilityOverride element gives PluginLoader a plug-in name and a version;
            // a missing or malformed Version attribute makes Version.Parse throw, and the start
            // fails.
            var overrides = config.Root.Elements("CompatibilityOverride")
                .Select(e => new LPRCoreCompatibilityOverrideAttribute((string)e.Attribute("Plugin"), Version.Parse((string)e.Attribute("Version"))))
                .ToList();
            // Plug-ins are searched for in the directory this assembly was loaded from, not in the
            // working directory.
            string directory = Path.GetDirectoryName(new Uri(typeof(Service).Assembly.CodeBase).LocalPath);
            List<Assembly> plugins = PluginLoader.Load(directory, overrides);

            // The transforms are chained: each XSLT reads the output of the one before it, in
            // plug-in order, so a later plug-in sees the earlier rewrites.
            foreach (var transform in plugins.SelectMany(p => p.GetCustomAttributes<LPRCoreConfigTransformAttribute>()))
            {
                var xslt = new XslCompiledTransform();
                using (var reader = XmlReader.Create(new StringReader(transform.ConfigTransform)))
                {
                    xslt.Load(reader);
                }
                var transformed = new XDocument();
                using (var writer = transformed.CreateWriter())
                {
                    xslt.Transform(config.CreateReader(), writer);
                }
                config = transformed;
            }

            // Only public, concrete Module subclasses from the core assembly and the plug-ins can
            // be created; they are passed to XmlSerializer as extra types so that xsi:type can
            // pick one.
            Type[] types = new[] { typeof(Service).Assembly }.Concat(plugins).SelectMany(a => a.GetTypes())
                .Where(t => t.IsVisible && !t.IsAbstract && t.IsSubclassOf(typeof(Module))).ToArray();
            var serializer = new XmlSerializer(typeof(Module), null, types, new XmlRootAttribute("Module"), null);
            foreach (var element in config.Root.Elements("Module"))
            {
                // Checked first so that a wrong name gives a clear configuration error. A Module
                // element with no xsi:type yields null, matches no type and is rejected too.
                // Matching uses the simple type name, so no namespace is written.
                string type = (string)element.Attribute(Xsi + "type");
                if (!types.Any(t => t.Name == type))
                {
                    throw new ConfigurationErrorsException("Unknown module type '" + type + "'.");
                }
                // Added under the lock because StopSystemAsync may run on the Ctrl+C thread while
                // modules are still being created.
                lock (iModules)
                {
                    iModules.Add((Module)serializer.Deserialize(XmlReader.Create(element.CreateReader(), new XmlReaderSettings())));
                }
            }

            // From must name an output pin and To an input pin; an unknown address on either side
            // throws and aborts the start.
            foreach (var connection in config.Root.Elements("Connection"))
            {
                string from = (string)connection.Attribute("From");
                string to = (string)connection.Attribute("To");
                FindPin(from, m => m.OutputPins).Connect(FindPin(to, m => m.InputPins));
            }

            // Modules start in configuration order, only after all connections exist.
            foreach (var m in iModules)
            {
                m.Start();
            }
            log.Info("LPRCore started " + iModules.Count + " modules.");
            // Mono raises CancelKeyPress only on a terminal; SIGINT is also watched here, so
            // a run in the background with its output redirected stops on it too.
            using (var sigint = new UnixSignal(Signum.SIGINT))
            {
                // Waits in 100 ms slices, so the SIGINT flag is checked about ten times a second.
                while (!iStopRequested.WaitOne(100))
                {
                    if (sigint.IsSet)
                    {
                        StopSystemAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Looks up "Module.Pin"; the pin name is what follows the last dot.
        /// </summary>
        private T FindPin<T>(string address, Func<Module, IDictionary<string, T>> pins)
        {
            // "Camera1.Plates" gives module "Camera1" and pin "Plates", and "A.B.C" gives module
            // "A.B" and pin "C". With no dot (dot = -1) or a leading dot (dot = 0), no module
            // matches and the address is rejected.
            int dot = address.LastIndexOf('.');
            // If names repeat, the first module with that Name wins.
            Module module = iModules.FirstOrDefault(m => dot > 0 && m.Name == address.Substring(0, dot));
            T pin;
            if (module == null || !pins(module).TryGetValue(address.Substring(dot + 1), out pin))
            {
                throw new ConfigurationErrorsException("Unknown pin '" + address + "'.");
            }
            return pin;
        }
    }
}
