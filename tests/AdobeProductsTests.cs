/*
 * Checks AdobeProducts against the fixture installation. It covers Read's count, the order of
 * products under a SAP code, the parsed properties and manifest values, and the installation
 * paths. It also covers an empty Program Files folder and the text of GetProductInfo.
 */
namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    [Collection(nameof(AdobeInstallation))]
    public class AdobeProductsTests
    {
        private readonly AdobeInstallation installation;

        public AdobeProductsTests(AdobeInstallation installation) => this.installation = installation;

        [Fact]
        public void Read_GivesProductsNewestFirstWithTheirPropertiesAndManifestValues()
        {
            var products = new AdobeProducts();

            // The product_def row with an incomplete key is dropped.
            Assert.Equal(4, products.Read());
            Assert.Equal(4, products.GetProducts().Length);
            // The PHSP filter is expected to return the PHSPB beta as well, placed by version
            // between the two PHSP entries.
            Assert.Equal(new[] { "PHSP 25.0", "PHSPB 24.5", "PHSP 24.0" }, products.GetProducts("PHSP").Select(p => $"{p.SapCode} {p.ProductVersion}"));
            Assert.Equal("ILST", products.GetProduct("ILST").SapCode);

            // Lowercase "phsp" is expected to find the newest PHSP, so the lookup ignores case.
            var latest = products.GetProduct("phsp");
            Assert.Equal(("25.0", "win64", "25.0.0", "en_US", "25.0.0.37", "Photoshop-25.0.0-64", true),
                (latest.ProductVersion, latest.ProcessorFamily, latest.BaseVersion, latest.Language, latest.BuildVersion, latest.AmtConfigAppId, latest.IsVisible));
            // The manifest's values of its detected architecture, win64, not those of win32 before it.
            Assert.Equal(("win64", "Photoshop 2024", "Photoshop", "Adobe Photoshop 2024"),
                (latest.BridgeTalkCode, latest.DisplayName, latest.ProcessName, latest.BundleName));
            Assert.Equal(Path.Combine(this.installation.Root, "Adobe", "Adobe Photoshop 2024"), latest.InstallationDirectory);

            var beta = products.GetProduct("PHSPB");
            Assert.False(beta.IsVisible);
            // The hidden beta is expected to have no ProcessName.
            Assert.Null(beta.ProcessName);
        }

        [Fact]
        public void Read_KeepsInstallationPathsThroughExeAndLanguagePacks()
        {
            var products = new AdobeProducts();
            products.Read();

            var older = products.GetProducts("PHSP").Last();
            var executable = Path.Combine(this.installation.Root, "Adobe", "Adobe Photoshop 2023", "Support Files", "Photoshop.exe");
            Assert.Equal(executable, older.ExecutableFilePath);
            // For the older version, both paths are expected to be the executable file itself, and
            // for ILST the LanguagePacks folder: Read keeps these paths as stored.
            Assert.Equal(executable, older.InstallationDirectory);
            Assert.Equal(Path.Combine(this.installation.Root, "Adobe", "Adobe Illustrator 2024", "LanguagePacks"), products.GetProduct("ILST").InstallationDirectory);
        }

        [Fact]
        public void Read_WithoutAnAdobeInstallation_FindsNothing()
        {
            using var empty = new TemporaryDirectory();
            // ProgramFiles(x86) is pointed at an empty folder and restored in finally, because the
            // rest of the collection shares the variable.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", empty.DirectoryPath);
            try
            {
                var products = new AdobeProducts();
                Assert.Equal(0, products.Read());
                Assert.Null(products.GetProduct("PHSP"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramFiles(x86)", this.installation.Root);
            }
        }

        [Fact]
        public void GetProductInfo_ListsEachProductWithItsFields()
        {
            var info = AdobeProducts.GetProductInfo("PHSP");
            Assert.Contains("3 my products (SAP code filter: 'PHSP')", info);
            // Counting "SapCode: " occurrences gives the number of product entries, three here.
            Assert.Equal(3, info.Split("SapCode: ").Length - 1);
            Assert.Contains($"SapCode: PHSP{Environment.NewLine}ProcessorFamily: win64{Environment.NewLine}Language: en_US{Environment.NewLine}ProductVersion: 25.0", info);
            Assert.Contains($"ProcessName: Photoshop{Environment.NewLine}BundleName: Adobe Photoshop 2024", info);

            var all = AdobeProducts.GetProductInfo();
            // Without a filter, the header line has no filter part and stands on its own line.
            Assert.Contains($"{Environment.NewLine}4 my products{Environment.NewLine}", all);
            Assert.Contains("SapCode: ILST", all);
        }
    }
}
