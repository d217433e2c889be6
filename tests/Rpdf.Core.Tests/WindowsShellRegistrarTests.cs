/*
 * Writes the default-associations XML into a new temporary directory and reads it back. It checks
 * the file name and the single Association element mapping .pdf to the registrar's ProgId and
 * application name.
 */
using System.Xml.Linq;
using Rpdf.Core.SystemIntegration;

namespace Rpdf.Core.Tests;

public sealed class WindowsShellRegistrarTests
{
    [Fact]
    public void WriteDefaultAppAssociationsXml_NamesProgIdAndApplication()
    {
        // A GUID in the name gives each run its own directory.
        string dir = Path.Combine(Path.GetTempPath(), "rpdf-" + Guid.NewGuid().ToString("N"));
        try
        {
            string path = WindowsShellRegistrar.WriteDefaultAppAssociationsXml(dir);

            Assert.Equal(Path.Combine(dir, "DefaultAppAssociations.xml"), path);
            var association = Assert.Single(XDocument.Load(path).Root!.Elements("Association"));
            Assert.Equal(".pdf", (string?)association.Attribute("Identifier"));
            Assert.Equal(WindowsShellRegistrar.ProgId, (string?)association.Attribute("ProgId"));
            Assert.Equal(WindowsShellRegistrar.AppRegKeyName, (string?)association.Attribute("ApplicationName"));
        }
        finally
        {
            // The recursive delete also removes the written XML file, and it needs the directory
            // to exist, so the writer is expected to create it.
            Directory.Delete(dir, recursive: true);
        }
    }
}
