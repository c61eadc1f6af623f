using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using LPRCore;

// The test assembly is a plug-in that admits only LPRCore 2.0.0.0, so a configuration must
// override the version to use it, and its transform turns the type name LegacyProbe into ProbeModule.
[assembly: LPRCorePlugin]
[assembly: LPRCoreCompatibility("2.0.0.0")]
[assembly: LPRCoreConfigTransform(LPRCoreTests.ProbeModule.Transform)]

namespace LPRCoreTests
{
    /// <summary>
    /// A module for the tests: each worker pass runs Work, or stops the system when the
    /// configuration says StopSystem.
    /// </summary>
    public class ProbeModule : Module
    {
        public const string Transform = @"<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>
  <xsl:template match='@*|node()'><xsl:copy><xsl:apply-templates select='@*|node()'/></xsl:copy></xsl:template>
  <xsl:template match='@xsi:type[.=""LegacyProbe""]'><xsl:attribute name='xsi:type'>ProbeModule</xsl:attribute></xsl:template>
</xsl:stylesheet>";

        [XmlAttribute]
        public bool StopSystem;
        [XmlIgnore]
        public int Workers = 1;
        [XmlIgnore]
        public Action Work;
        [XmlIgnore]
        public readonly HashSet<Thread> Threads = new HashSet<Thread>();

        protected override IEnumerable<ThreadStart> GetWorkers()
        {
            return Enumerable.Repeat<ThreadStart>(Run, Workers);
        }

        private void Run()
        {
            lock (Threads)
            {
                Threads.Add(Thread.CurrentThread);
            }
            if (StopSystem)
            {
                Service.MainInstance.StopSystemAsync();
            }
            else if (Work != null)
            {
                Work();
            }
            else
            {
                Sleep(20);
            }
        }

        protected override void Shutdown()
        {
            Log("probe shut down");
        }
    }
}
