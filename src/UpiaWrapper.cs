/*
 * Installs or uninstalls a plugin by running an external installer executable and reading its text
 * output. Each public method removes double quotes from its input and builds a command line quoted
 * for the current OS. It then hands that command line to one shared runner. The runner starts the
 * process and waits for it to exit. It reports failure when the output contains a number in
 * parentheses.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Zalbevan
{
    public class UpiaWrapper
    {
        public static Boolean InstallPlugin(String pluginFilePath, out Int32 errorCode)
        {
            // Removing quotes keeps the value from closing the quoting added below; a null value
            // stays null.
            pluginFilePath = StripQuotes(pluginFilePath);

            // Windows quotes the whole pair and other systems quote only the value, so a b becomes
            // "pluginPath=a b" or pluginPath="a b".
            String args = Helpers.IsWindows() ?
                "--install \"pluginPath=" + pluginFilePath + "\"" :
                "--install pluginPath=\"" + pluginFilePath + "\"";

            return InvokeUPIA(args, out errorCode);
        }
        
        public static Boolean UninstallPlugin(String pluginName, out Int32 errorCode)
        {
            pluginName = StripQuotes(pluginName);

            String args = Helpers.IsWindows() ?
                "--uninstall \"pluginName=" + pluginName + "\"":
                "--uninstall pluginName=\"" + pluginName + "\"";
            
            return InvokeUPIA(args, out errorCode);
        }

        private static String StripQuotes(String value) => value?.Replace("\"", String.Empty);

        private static Boolean InvokeUPIA(String args, out Int32 errorCode)
        {
            static Boolean Failed(out Int32 errorCode)
            {
                errorCode = -1;
                return false;
            }

            var processStartInfo = new ProcessStartInfo()
            {
                FileName = Helpers.IsWindows() ? windowsUPIAPath : appleUPIAPath,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            
            using var upiaProcess = Process.Start(processStartInfo);
            if (upiaProcess == null)
            {
                Tracer.Error("Couldn't start UPIA");
                return Failed(out errorCode);
            }
            // Both pipes are drained while the installer runs, so a full pipe buffer cannot stall
            // it; standard error is read and dropped.
            upiaProcess.BeginErrorReadLine();
            // ReadToEnd returns only when the installer closes its output, so the whole text is in
            // hand before WaitForExit.
            var output = upiaProcess.StandardOutput.ReadToEnd();
        
            upiaProcess.WaitForExit();

            // Get the error code
            var matches = new Regex(@"\(([0-9]+)\)").Matches(output);
            if (matches.Count > 0)
            {
                var group = matches[0].Groups[1]; // 1st match, group 1, e.g. "(<number>)"
                errorCode = Int32.Parse(group.Value);
                return false;
            }

            errorCode = 0;
            return true;
        }
        
        /// <summary>
        /// This path is used on Windows and the next one on every other platform.
        /// </summary>
        private static readonly String windowsUPIAPath = IoHelpers.ExpandEnvironmentVariables("%COMMONPROGRAMFILES(X86)%/Adobe/UPI/managedplugininstaller.exe");
        private static readonly String appleUPIAPath = "/Applications/Adobe Desktop Common/ADU/UPI/managedplugininstaller";
    }
}
