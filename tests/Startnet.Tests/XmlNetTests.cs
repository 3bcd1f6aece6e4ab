/*
 * Runs XmlNet's unattend-file helpers in sequence against one audit-mode answer file written to a
 * temp folder, then checks the results on disk. The steps share that file and build on each other:
 * the node read/write and the key lookup run first, then passes are merged into and removed from a
 * second recovery file, then the audit file is converted to its OOBE form. Once the file is
 * converted, the wallpaper, the run command and the key are read and rewritten. Later assertions
 * depend on earlier writes, such as the ComputerName value that must survive the conversion, so
 * the steps cannot be reordered freely.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RentaTo;
using Xunit;

namespace Startnet.Tests
{
    public class XmlNetTests
    {
        /// <summary>
        /// The test file declares this as its default namespace, so LINQ to XML queries must
        /// qualify element names with it; the XmlNet calls avoid the namespace by matching on
        /// local-name() in XPath.
        /// </summary>
        private static readonly XNamespace Ns = "urn:schemas-microsoft-com:unattend";
        /// <summary>
        /// Created when the class is constructed; each test instance gets its own random folder, so
        /// files from separate runs do not collide.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        // An audit-mode unattend.xml: the real OOBE Shell-Setup component is commented out behind the audit reseal.
        private const string AuditUnattend = @"<?xml version=""1.0"" encoding=""utf-8""?>
<unattend xmlns=""urn:schemas-microsoft-com:unattend"" xmlns:wcm=""http://schemas.microsoft.com/WMIConfig/2002/State"">
  <settings pass=""specialize"" wasPassProcessed=""true"">
    <component name=""Microsoft-Windows-Shell-Setup"" processorArchitecture=""amd64"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS"">
      <ComputerName>*</ComputerName>
      <ProductKey>VK7JG-NPHTM-C97JM-9MPGT-3V66T</ProductKey>
    </component>
  </settings>
  <settings pass=""auditUser"" wasPassProcessed=""true"">
    <component name=""Microsoft-Windows-Deployment"" processorArchitecture=""amd64"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS"">
      <RunAsynchronous>
        <RunAsynchronousCommand wcm:action=""add""><Order>1</Order><Path>cmd /c echo audit</Path></RunAsynchronousCommand>
        <RunAsynchronousCommand wcm:action=""add""><Order>2</Order><Path>C:\Recovery\OEM\MyOEM.exe /audit /aon</Path></RunAsynchronousCommand>
      </RunAsynchronous>
    </component>
  </settings>
  <settings pass=""oobeSystem"" wasPassProcessed=""true"">
    <component name=""Microsoft-Windows-Deployment"" processorArchitecture=""amd64"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS"">
      <Reseal><Mode>Audit</Mode></Reseal>
    </component>
    <!--component name=""Microsoft-Windows-Shell-Setup"" processorArchitecture=""amd64"" publicKeyToken=""31bf3856ad364e35"" language=""neutral"" versionScope=""nonSxS"">
      <Themes><DesktopBackground>C:\Windows\Web\Wallpaper\OEM\oem.jpg</DesktopBackground></Themes>
      <FirstLogonCommands>
        <SynchronousCommand wcm:action=""add""><Order>1</Order><CommandLine>C:\Recovery\OEM\MyOEM.exe /oobe /aon /debug</CommandLine></SynchronousCommand>
      </FirstLogonCommands>
    </component-->
  </settings>
</unattend>";

        /// <summary>
        /// Returns the pass attribute of each top-level settings element in document order, so
        /// assertions check both which passes exist and their order; a settings element without a
        /// pass attribute yields null.
        /// </summary>
        private static string[] Passes(string file) =>
            XDocument.Load(file).Root.Elements(Ns + "settings").Select(s => (string)s.Attribute("pass")).ToArray();

        [Fact]
        public void UnattendHelpers_ReadMergeAndTurnAnAuditUnattendIntoTheOobeOne()
        {
            string audit = Path.Combine(dir, "Unattend_Audit.xml");
            File.WriteAllText(audit, AuditUnattend);

            // Generic read/write through a namespace-free XPath; a node with attributes gives the named attribute.
            Assert.Equal("VK7JG-NPHTM-C97JM-9MPGT-3V66T", XmlNet.ReadXmlNode(audit, "//*[local-name()='ProductKey']"));
            // [2] picks the second settings sibling, which here is auditUser; the last argument
            // names the attribute to return instead of the element text.
            Assert.Equal("auditUser", XmlNet.ReadXmlNode(audit, "//*[local-name()='settings'][2]", false, "pass"));
            // With no attribute named, the element's text comes back as all its descendant text
            // joined, so Order "1" plus Path "cmd /c echo audit" gives "1cmd /c echo audit", and
            // only the first of the two commands is read.
            Assert.Equal("1cmd /c echo audit", XmlNet.ReadXmlNode(audit, "//*[local-name()='RunAsynchronousCommand']")); // no name: its text
            Assert.True(XmlNet.WriteXmlNode(audit, "//*[local-name()='ComputerName']", "LAB-PC01"));
            Assert.Equal("LAB-PC01", XmlNet.ReadXmlNode(audit, "//*[local-name()='ComputerName']"));
            // Writing returns false when the XPath matches nothing, as no TimeZone element exists.
            Assert.False(XmlNet.WriteXmlNode(audit, "//*[local-name()='TimeZone']", "UTC"));

            Assert.Equal(@"C:\Recovery\OEM\MyOEM.exe /audit /aon", XmlNet.GetRunMyoemPathNode(audit, "Audit"));
            // The OOBE command sits inside an XML comment, so it is not found and an empty string,
            // not null, is returned.
            Assert.Equal("", XmlNet.GetRunMyoemPathNode(audit, "oobe")); // still commented out
            // Called without a key, it returns the ProductKey currently in the file.
            Assert.Equal("VK7JG-NPHTM-C97JM-9MPGT-3V66T", XmlNet.UpdateXmlDefaultKey(audit));

            // Merge passes into the recovery copy: a missing pass is appended, a present one replaced.
            string recovery = Path.Combine(dir, "Unattend.xml");
            // The recovery file starts with only a specialize pass holding the key OLD.
            File.WriteAllText(recovery, "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\"><settings pass=\"specialize\"><component name=\"Microsoft-Windows-Shell-Setup\"><ProductKey>OLD</ProductKey></component></settings></unattend>");
            XmlNet.UpdateSettingsNode(recovery, audit, "auditUser");
            // auditUser was missing, so it is appended; specialize is replaced in place, so its
            // position stays first and its key becomes the audit file's.
            XmlNet.UpdateSettingsNode(recovery, audit, "specialize");
            Assert.Equal(new[] { "specialize", "auditUser" }, Passes(recovery));
            Assert.Equal("VK7JG-NPHTM-C97JM-9MPGT-3V66T", XmlNet.UpdateXmlDefaultKey(recovery));
            XmlNet.RemoveSettingsNode(recovery, "auditUser");
            Assert.Equal(new[] { "specialize" }, Passes(recovery));

            // After the copy: auditUser dropped, the commented Shell-Setup becomes the oobeSystem content, key replaced.
            Assert.True(XmlNet.UpdateXmlAfterCopy(audit, "W269N-WFGWX-YVC9B-4J6C9-T83GX"));
            XElement root = XDocument.Load(audit).Root;
            Assert.Equal(new[] { "specialize", "oobeSystem" }, Passes(audit));
            Assert.All(root.Elements(Ns + "settings"), s => Assert.Null(s.Attribute("wasPassProcessed")));
            XElement oobe = root.Elements(Ns + "settings").Single(s => (string)s.Attribute("pass") == "oobeSystem");
            Assert.Equal(new[] { "Microsoft-Windows-Shell-Setup" }, oobe.Elements(Ns + "component").Select(c => (string)c.Attribute("name")));
            Assert.DoesNotContain("<Mode>Audit</Mode>", File.ReadAllText(audit));
            Assert.Equal("W269N-WFGWX-YVC9B-4J6C9-T83GX", XmlNet.UpdateXmlDefaultKey(audit));
            Assert.Equal("LAB-PC01", XmlNet.ReadXmlNode(audit, "//*[local-name()='ComputerName']"));

            // An oobeSystem block whose comments hold no Shell-Setup is dropped, as one without comments.
            string noted = Path.Combine(dir, "Noted.xml");
            // The oobeSystem pass has a comment, but it holds no Shell-Setup component, so the
            // whole pass is removed.
            File.WriteAllText(noted, "<unattend xmlns=\"urn:schemas-microsoft-com:unattend\"><settings pass=\"specialize\" /><settings pass=\"oobeSystem\"><!-- reseal to OOBE --><component name=\"Microsoft-Windows-Deployment\" /></settings></unattend>");
            Assert.True(XmlNet.UpdateXmlAfterCopy(noted));
            Assert.Equal(new[] { "specialize" }, Passes(noted));

            Assert.Equal(@"C:\Windows\Web\Wallpaper\OEM\oem.jpg", XmlNet.GetDefaultWallpaper(audit));
            Assert.Equal(@"C:\Recovery\OEM\MyOEM.exe /oobe /aon /debug", XmlNet.GetRunMyoemPathNode(audit, "oobe"));

            // The recovery run drops excluded switches and turns host upload off.
            XmlNet.UpdateRunMyoem(audit, @"C:\Recovery\OEM\MyOEM.exe /oobe /aon /debug", new List<string> { " /debug" });
            Assert.Equal(@"C:\Recovery\OEM\MyOEM.exe /oobe /aof", XmlNet.GetRunMyoemPathNode(audit, "oobe"));

            XmlNet.UpdateXmlDefaultKey(audit, "NPPR9-FWDCX-D2C8J-H872K-2YT43");
            // Single also proves the write left exactly one ProductKey element.
            Assert.Equal("NPPR9-FWDCX-D2C8J-H872K-2YT43", (string)XDocument.Load(audit).Descendants(Ns + "ProductKey").Single());
        }
    }
}
