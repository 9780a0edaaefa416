/*
 * Tests UpiaWrapper against a stub installer copied to the fixed path the wrapper is expected to
 * run. Each test also gets a small zxp zip in its own temp directory. The tests cover install and
 * uninstall, the installer's error codes, quote stripping, and heavy output on both pipes.
 */
namespace Zalbevan.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>Runs UpiaWrapper against stubs/managedplugininstaller, put where the code runs the installer.</summary>
    [Collection(nameof(AdobeInstallation))]
    public sealed class UpiaWrapperTests : IDisposable
    {
        /// <summary>
        /// A fixed absolute path, so the tests need write access to /Applications on the machine
        /// that runs them.
        /// </summary>
        private const String Installer = "/Applications/Adobe Desktop Common/ADU/UPI/managedplugininstaller";
        private readonly TemporaryDirectory directory = new TemporaryDirectory();
        private readonly String plugin;
        private readonly String installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Adobe", "CEP", "extensions", "com.example.tool");

        public UpiaWrapperTests()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Installer));
            // xUnit builds a new instance per test, so this overwrites any installer left behind,
            // including the script the pipe test writes.
            File.Copy(Path.Combine(AdobeInstallation.RepositoryDirectory, "stubs", "managedplugininstaller"), Installer, true);

            var content = Directory.CreateDirectory(Path.Combine(this.directory.DirectoryPath, "content"));
            File.WriteAllText(Path.Combine(content.FullName, "manifest.xml"), "<ExtensionManifest />");
            this.plugin = Path.Combine(this.directory.DirectoryPath, "com.example.tool.zxp");
            // The zxp is a plain zip of the content folder, with manifest.xml at its root.
            ZipFile.CreateFromDirectory(content.FullName, this.plugin);
        }

        public void Dispose() => this.directory.Dispose();

        [Fact]
        public void InstallsAndUninstallsAPlugin()
        {
            Assert.True(UpiaWrapper.InstallPlugin(this.plugin, out var code));
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(this.installed, "manifest.xml")));

            Assert.True(UpiaWrapper.UninstallPlugin("com.example.tool", out code));
            Assert.Equal(0, code);
            Assert.False(Directory.Exists(this.installed));
        }

        [Fact]
        public void GivesTheInstallersErrorCode_AndStripsQuotes()
        {
            Assert.False(UpiaWrapper.InstallPlugin(this.plugin + ".missing", out var code));
            // The installer's exit codes are expected to come back through the out parameter
            // unchanged.
            Assert.Equal(1001, code);
            Assert.False(UpiaWrapper.UninstallPlugin("com.example.tool", out code));
            Assert.Equal(1003, code);

            // Quotes around the path or the id are expected to be removed before the installer
            // sees them.
            Assert.True(UpiaWrapper.InstallPlugin($"\"{this.plugin}\"", out code));
            Assert.True(Directory.Exists(this.installed));
            Assert.True(UpiaWrapper.UninstallPlugin("\"com.example.tool\"", out code));
        }

        [Fact]
        public async Task AnInstallerThatFillsBothPipes_DoesNotStall()
        {
            // More than a pipe's buffer on standard output and on standard error.
            File.WriteAllText(Installer, "#!/bin/sh\nyes 'Installing' | head -n 20000\nyes 'Log' | head -n 40000 >&2\n");
            // Runs on a pool thread so WaitAsync can fail the test after 30 seconds instead of
            // hanging if the call stalls.
            Assert.True(await Task.Run(() => UpiaWrapper.InstallPlugin(this.plugin, out var code) && code == 0).WaitAsync(TimeSpan.FromSeconds(30)));
        }
    }
}
