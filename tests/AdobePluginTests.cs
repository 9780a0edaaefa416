/*
 * Exercises AdobePlugin's protected jobs through TestPlugin: sending scripts to a panel,
 * installing and removing the panel, and reading cached action parameters. RunningPanel starts
 * stubs/cep-panel.js with the plugin's port file and waits until that file has changed. The tests
 * count NewConnection events to see when a connection is reused and when a new one is opened. The
 * collection fixture is required so that the data directory points into its temp root.
 */
namespace Zalbevan.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading;
    using Xunit;

    /// <summary>A plugin as its author derives it, reaching the protected jobs of AdobePlugin.</summary>
    public class TestPlugin : AdobePlugin
    {
        /// <summary>
        /// Counts NewConnection events, so a test can tell a reused connection from a new one.
        /// </summary>
        public Int32 Connections;

        public TestPlugin()
        {
            this.ClientApplication = new AdobeClientApplication("PHSP");
            this.NewConnection += (sender, e) => this.Connections++;
        }

        /// <summary>
        /// The file the panel is started with, in the plugin's data directory.
        /// </summary>
        public String PortFile => Path.Combine(this.GetPluginDataDirectory(), "ConnectionPort.txt");

        public String Send(String script) => this.SendCepScript(script);

        public Boolean Install() => this.InstallCepPanel();

        public Boolean Installed() => this.CepPanelInstalled();

        public Boolean Uninstall() => this.UninstallCepPanel();

        /// <summary>
        /// Wraps GetCachedParameters with a parser that turns a JSON string array into parameters,
        /// using each entry as both name and display name. It returns only the names, or null when
        /// the call gives null.
        /// </summary>
        public String[] Cached(String name, ref Boolean read, ref PluginActionParameter[] parameters, Func<String> readFunction)
            => this.GetCachedParameters(name, ref read, ref parameters, readFunction, contents => JsonSerializer.Deserialize<String[]>(contents).Select(n => new PluginActionParameter(n, n)).ToArray())?.Select(p => p.Name).ToArray();
    }

    /// <summary>The application with its panel, as stubs/cep-panel.js stands in for it.</summary>
    public sealed class RunningPanel : IDisposable
    {
        private readonly Process process;

        public RunningPanel(String portFile)
        {
            // The old content lets the constructor check that the panel wrote a new port instead
            // of leaving a stale file.
            var oldPort = File.Exists(portFile) ? File.ReadAllText(portFile) : null;
            this.process = Process.Start(new ProcessStartInfo("node", new[] { Path.Combine(AdobeInstallation.RepositoryDirectory, "stubs", "cep-panel.js"), portFile, "Photoshop" }) { RedirectStandardOutput = true });
            // Blocks until the panel prints its first line, taken as the sign it is ready; the
            // port file is read only after that.
            this.process.StandardOutput.ReadLine();
            Assert.NotEqual(oldPort, File.ReadAllText(portFile));
        }

        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
            this.process.Dispose();
        }
    }

    [Collection(nameof(AdobeInstallation))]
    public class AdobePluginTests
    {
        public AdobePluginTests(AdobeInstallation installation)
        {
        }

        [Fact]
        public void SendCepScript_AnswersFromThePanel_AndRetriesOnTheRestartedPanelsPort()
        {
            var plugin = new TestPlugin();
            plugin.Load();
            using (new RunningPanel(plugin.PortFile))
            {
                Assert.Equal("3", plugin.Send("1+2"));
                Assert.Equal("a-b", plugin.Send("['a', 'b'].join('-')"));
                Assert.Equal(1, plugin.Connections);

                // Loading again clears the connection.
                plugin.Load();
                Assert.Equal("3", plugin.Send("1+2"));
                // A new connection is expected after Load, so loading again must not keep the old
                // one.
                Assert.Equal(2, plugin.Connections);
            }
            using (new RunningPanel(plugin.PortFile))
            {
                // The second panel has a new port, so this send is expected to retry on it and
                // open a third connection.
                Assert.Equal("6", plugin.Send("2*3"));
                Assert.Equal(3, plugin.Connections);
            }
        }

        [Fact]
        public void SendCepScript_WithoutPortFileOrRunningApplication_ReturnsEmpty()
        {
            var plugin = new TestPlugin();
            plugin.Load();
            // With the plugin's port file gone and the panel writing elsewhere, there is no port
            // to use, so the answer should be empty.
            File.Delete(plugin.PortFile);
            using (new RunningPanel(plugin.PortFile + ".elsewhere"))
            {
                Assert.Equal("", plugin.Send("1+2"));
            }

            // A port file naming a port no panel listens on should also give an empty answer and
            // open no connection.
            File.WriteAllText(plugin.PortFile, "1");
            Assert.Equal("", plugin.Send("1+2"));
            Assert.Equal(0, plugin.Connections);
        }

        [Fact]
        public void ApplicationStopped_DeletesThePortFile_SoTheNextSendUsesTheNewPort()
        {
            var plugin = new TestPlugin();
            plugin.Load();
            using (new RunningPanel(plugin.PortFile))
            {
                Assert.Equal("3", plugin.Send("1+2"));
            }

            // Stands in for the host reporting that the application stopped; the plugin is
            // expected to delete the port file in response.
            plugin.ClientApplication.ReportApplicationStopped();
            Assert.False(File.Exists(plugin.PortFile));

            using (new RunningPanel(plugin.PortFile))
            {
                Assert.Equal("4", plugin.Send("2+2"));
                Assert.Equal(2, plugin.Connections);
            }
        }

        [Fact]
        public void CepPanel_InstallsOverItself_AndUninstalls()
        {
            var plugin = new TestPlugin();
            var panel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Adobe", "CEP", "extensions", "com.zalbevan.cep");

            Assert.True(plugin.Install());
            Assert.True(File.Exists(Path.Combine(panel, "CSXS", "manifest.xml")));
            Assert.True(File.Exists(Path.Combine(panel, "index.html")));
            Assert.True(plugin.Installed());
            // Installing over an existing panel should still succeed.
            Assert.True(plugin.Install());

            Assert.True(plugin.Uninstall());
            Assert.False(Directory.Exists(panel));
            Assert.False(plugin.Installed());
        }

        [Fact]
        public void GetCachedParameters_FallsBackFromTheReadToTheCacheFileToTheEmbeddedFile()
        {
            var plugin = new TestPlugin();
            var cacheFile = Path.Combine(plugin.GetPluginDataDirectory(), "Profiles", "Actions.json");
            PluginActionParameter[] parameters = null;

            var read = false;
            // No cache file exists yet and the read is empty, so the embedded file's set is
            // expected and read stays false.
            Assert.Equal(new[] { "Brush", "Eraser" }, plugin.Cached("Actions", ref read, ref parameters, () => ""));
            Assert.False(read);

            read = false;
            // A non-empty read is parsed, sets read, and is written to the cache file unchanged.
            Assert.Equal(new[] { "Pen" }, plugin.Cached("Actions", ref read, ref parameters, () => "[\"Pen\"]"));
            Assert.True(read);
            Assert.Equal("[\"Pen\"]", File.ReadAllText(cacheFile));

            read = false;
            parameters = null;
            // With parameters cleared and an empty read, the cache file written above wins over
            // the embedded file.
            Assert.Equal(new[] { "Pen" }, plugin.Cached("Actions", ref read, ref parameters, () => ""));

            parameters = null;
            // A name with no read text, no cache file and no embedded file gives null and leaves
            // parameters null.
            Assert.Null(plugin.Cached("NotEmbedded", ref read, ref parameters, () => ""));
            Assert.Null(parameters);
        }

        [Fact]
        public void GetCachedParameters_KeepsASetAlreadyRead()
        {
            var plugin = new TestPlugin();
            var parameters = new[] { new PluginActionParameter("Pen", "Pen") };

            var read = true;
            // With read already true and parameters set, the read function must not run; it throws
            // if it does.
            Assert.Equal(new[] { "Pen" }, plugin.Cached("Kept", ref read, ref parameters, () => throw new InvalidOperationException("read again")));

            read = false;
            // A set that is already there is kept even when read is false, and read stays false.
            Assert.Equal(new[] { "Pen" }, plugin.Cached("Kept", ref read, ref parameters, () => ""));
            Assert.False(read);
        }
    }
}
