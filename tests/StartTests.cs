/*
 * Runs AppUI.xslt from beside the test assembly over an empty uiConfig and checks what it adds: a
 * wpfhost item naming the Docker type, a check button tied to the docker's guid, and a docker
 * whose item refers back to the host item's guid. It also checks that panel/index.html, the page
 * the docker opens, sits beside the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Xsl;
using Xunit;

namespace Zennedex.CalligraphyMaker.Tests
{
    public class StartTests
    {
        [Fact]
        public void AppUIRegistersTheDockerAndThePanelPageStandsBesideTheAssembly()
        {
            // CodeBase, not Location: xunit runs a shadow copy that has only the assemblies.
            string assembly = new Uri(typeof(Bridge).Assembly.CodeBase).LocalPath;
            string dir = Path.GetDirectoryName(assembly);
            var xslt = new XslCompiledTransform();
            // Load throws when AppUI.xslt is not copied next to the assembly.
            xslt.Load(Path.Combine(dir, "AppUI.xslt"));
            var ui = new XDocument();
            using (var writer = ui.CreateWriter())
            {
                xslt.Transform(XDocument.Parse("<uiConfig><items/><dockers/></uiConfig>").CreateReader(), writer);
            }
            var items = ui.Root.Element("items").Elements("itemData").ToList();
            var host = items.Single(i => (string)i.Attribute("type") == "wpfhost");
            var button = items.Single(i => (string)i.Attribute("type") == "checkButton");
            var docker = ui.Root.Element("dockers").Element("dockerData");
            // Docker's name is built, not read off the type, which cannot load under Mono.
            Assert.Equal(@"Addons\CalligraphyMaker\" + Path.GetFileName(assembly) + ","
                + typeof(Bridge).Namespace + "." + nameof(Docker), (string)host.Attribute("hostedType"));
            // The button's check expression names the docker by its guid, so the two guids must
            // match.
            Assert.Equal("*Docker('" + (string)docker.Attribute("guid") + "')", (string)button.Attribute("check"));
            Assert.Equal((string)host.Attribute("guid"), (string)docker.Descendants("item").Single().Attribute("guidRef"));
            Assert.True(File.Exists(Path.Combine(dir, "panel", "index.html")));
        }
    }
}
