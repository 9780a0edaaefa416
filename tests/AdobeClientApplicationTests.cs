/*
 * Checks AdobeClientApplication against the shared fixture installation. A known SAP code should
 * report its newest version, all versions, installed status, process name and executable. An
 * unknown code, or a product without a process name, should give no executable.
 */
namespace Zalbevan.Tests
{
    using System.IO;
    using Xunit;

    [Collection(nameof(AdobeInstallation))]
    public class AdobeClientApplicationTests
    {
        private readonly AdobeInstallation installation;

        public AdobeClientApplicationTests(AdobeInstallation installation) => this.installation = installation;

        [Fact]
        public void InstalledApplication_GivesItsVersionsProcessAndExecutable()
        {
            var application = new AdobeClientApplication("PHSP");

            Assert.Equal("25.0", application.LatestInstalledVersion.ProductVersion);
            Assert.Equal(3, application.AllInstalledVersions.Length);
            Assert.Equal(ClientApplicationStatus.Installed, application.GetApplicationStatus());
            Assert.Equal(new[] { "Photoshop" }, application.GetProcessOrBundleNames());
            // The expected path is built from the fixture's Root, which the fixture also sets as
            // ProgramFiles(x86), so the executable has to be found through that variable.
            Assert.Equal(Path.Combine(this.installation.Root, "Adobe", "Adobe Photoshop 2024", "Support Files", "Photoshop.exe"), application.GetExecutableToStart());
        }

        [Fact]
        public void MissingProductOrProcessName_GivesNoExecutable()
        {
            var missing = new AdobeClientApplication("XXXX");
            Assert.Equal(ClientApplicationStatus.NotInstalled, missing.GetApplicationStatus());
            Assert.Empty(missing.AllInstalledVersions);
            Assert.Null(missing.GetExecutableToStart());

            // Illustrator has no manifest, so no process name to search for.
            var withoutProcessName = new AdobeClientApplication("ILST");
            Assert.Equal(ClientApplicationStatus.Installed, withoutProcessName.GetApplicationStatus());
            // ILST still counts as installed, so the null executable here comes from the missing
            // process name, not from a missing product.
            Assert.Null(withoutProcessName.GetExecutableToStart());
        }
    }
}
