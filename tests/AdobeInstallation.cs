/*
 * Turns off parallel tests for the whole assembly, because the fixture below changes process-wide
 * environment variables that every test class reads. AdobeInstallation runs the install script
 * into a fresh temp root once per collection and points ProgramFiles(x86) and XDG_DATA_HOME there.
 * It deletes the root on dispose.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Zalbevan.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Xunit;

    /// <summary>
    /// Lays out the stand-in Adobe installation of stubs/adobe once and points ProgramFiles(x86) at it,
    /// and the plugins' data directories at a folder of its own.
    /// </summary>
    public sealed class AdobeInstallation : IDisposable
    {
        public static readonly String RepositoryDirectory = FindRepositoryDirectory();

        public String Root { get; } = Directory.CreateTempSubdirectory("adobe-").FullName;

        public AdobeInstallation()
        {
            Run("bash", Path.Combine(RepositoryDirectory, "stubs", "adobe", "install.sh"), this.Root);
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", this.Root);
            // On Linux, .NET takes LocalApplicationData from XDG_DATA_HOME, so
            // GetPluginDataDirectory lands inside the root.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(this.Root, "data"));
        }

        public void Dispose() => Directory.Delete(this.Root, true);

        public static void Run(String fileName, params String[] arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(fileName, arguments));
            process.WaitForExit();
            // A non-zero exit fails whichever test or fixture ran the command.
            Assert.Equal(0, process.ExitCode);
        }

        private static String FindRepositoryDirectory()
        {
            var directory = AppContext.BaseDirectory;
            // Walks up from the build output one parent at a time until it finds a directory that
            // contains stubs.
            while (!Directory.Exists(Path.Combine(directory, "stubs")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }
    }

    [CollectionDefinition(nameof(AdobeInstallation))]
    public class AdobeInstallationCollection : ICollectionFixture<AdobeInstallation>
    {
    }
}
