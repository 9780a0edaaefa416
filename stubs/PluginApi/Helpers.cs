// Stand-in for the Zalbevan host's plugin API: tracing, platform, file and string helpers.
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    public static class Tracer
    {
        public static void Trace(String message) => WriteLine("TRACE", message);

        public static void Warning(String message) => WriteLine("WARNING", message);

        public static void Warning(String message, Exception exception) => WriteLine("WARNING", $"{message} {exception.GetType().Name}: {exception.Message}");

        public static void Warning(Exception exception, String message) => Warning(message, exception);

        public static void Error(String message) => WriteLine("ERROR", message);

        public static void Error(String message, Exception exception) => WriteLine("ERROR", $"{message} {exception.GetType().Name}: {exception.Message}");

        public static void WriteLine(String message) => WriteLine("INFO", message);

        private static void WriteLine(String level, String message)
            => Console.Error.WriteLine($"{level}: {message?.ReplaceLineEndings(" | ")}");
    }

    public static class Helpers
    {
        public static Boolean IsWindows() => OperatingSystem.IsWindows();

        public static Boolean IsMacintosh() => OperatingSystem.IsMacOS();
    }

    public static class IoHelpers
    {
        public static String ExpandEnvironmentVariables(String path) => Environment.ExpandEnvironmentVariables(path);
    }

    public static class Win32Helpers
    {
        /// <summary>The 32-bit Program Files folder, as Windows sets it in "ProgramFiles(x86)".</summary>
        public static String GetProgramFiles32() => Environment.GetEnvironmentVariable("ProgramFiles(x86)");
    }

    public static class AssemblyExtensions
    {
        /// <summary>The name of the embedded resource that ends with the file name, else null.</summary>
        public static String FindFile(this Assembly assembly, String fileName)
            => assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(fileName, StringComparison.Ordinal));

        public static void ExtractFile(this Assembly assembly, String resourceName, String filePath)
        {
            using var resource = assembly.GetManifestResourceStream(resourceName);
            using var file = File.Create(filePath);
            resource.CopyTo(file);
        }

        public static String ReadTextFile(this Assembly assembly, String resourceName)
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resourceName));
            return reader.ReadToEnd();
        }
    }

    public sealed class TemporaryDirectory : IDisposable
    {
        public String DirectoryPath { get; } = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(this.DirectoryPath, true);
    }

    public static class StringExtensions
    {
        public static Boolean EqualsNoCase(this String value, String other) => String.Equals(value, other, StringComparison.OrdinalIgnoreCase);

        public static String ReplaceNoCase(this String value, String oldValue, String newValue) => value.Replace(oldValue, newValue, StringComparison.OrdinalIgnoreCase);

        public static String[] SplitCsv(this String value, Char separator) => value.Split(separator, StringSplitOptions.TrimEntries);
    }
}
