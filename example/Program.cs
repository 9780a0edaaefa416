/*
 * Runs a console host for one plugin. Main builds an ExampleApplication from the SAP code,
 * attaches it to an ExamplePlugin and loads the plugin. It then prints the product info, status
 * and executable for that code. If a command is given, it passes the command and its optional
 * parameter to RunCommand, and it unloads the plugin at the end. ExamplePlugin maps each command
 * name onto an AdobePlugin panel job or a UpiaWrapper call and prints the result.
 */
namespace Zalbevan.Example
{
    using System;

    /// <summary>A plugin's application class, for the SAP code given on the command line.</summary>
    public class ExampleApplication : AdobeClientApplication
    {
        public ExampleApplication(String sapCode)
            : base(sapCode)
        {
        }
    }

    /// <summary>A plugin on the library: each command runs one of the library's jobs.</summary>
    public class ExamplePlugin : AdobePlugin
    {
        public override void RunCommand(String commandName, String parameter)
        {
            // Filled by whichever UpiaWrapper call runs; only the two upia cases read it.
            Int32 errorCode;
            switch (commandName)
            {
                case "install-panel":
                    Console.WriteLine($"Panel installed: {this.InstallCepPanel()}");
                    break;
                case "uninstall-panel":
                    Console.WriteLine($"Panel uninstalled: {this.UninstallCepPanel()}");
                    break;
                case "panel-installed":
                    Console.WriteLine($"Panel installed: {this.CepPanelInstalled()}");
                    break;
                case "script":
                    Console.WriteLine($"Panel answered: {this.SendCepScript(parameter)}");
                    break;
                case "upia-install":
                    Console.WriteLine($"Plugin installed: {UpiaWrapper.InstallPlugin(parameter, out errorCode)}, code {errorCode}");
                    break;
                case "upia-uninstall":
                    Console.WriteLine($"Plugin uninstalled: {UpiaWrapper.UninstallPlugin(parameter, out errorCode)}, code {errorCode}");
                    break;
                default:
                    // Any name not matched above is handed to the base class's RunCommand.
                    base.RunCommand(commandName, parameter);
                    break;
            }
        }
    }

    /// <summary>Does the host's part: loads the plugin for the application and runs one command.</summary>
    public static class Program
    {
        public static Int32 Main(String[] args)
        {
            // Without a SAP code there is nothing to build, so it prints usage and exits with code
            // 2.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: SAP_CODE [COMMAND [PARAMETER]]");
                return 2;
            }

            var application = new ExampleApplication(args[0]);
            // The application is attached before Load is called, the order the plugin API's own
            // property comment asks for.
            var plugin = new ExamplePlugin { ClientApplication = application };
            plugin.Load();

            Console.Write(AdobeProducts.GetProductInfo(args[0]));
            Console.WriteLine($"Status: {application.GetApplicationStatus()}");
            Console.WriteLine($"Executable: {application.GetExecutableToStart()}");
            if (args.Length > 1)
            {
                // The parameter is optional: "script" given with no text passes null to
                // SendCepScript.
                plugin.RunCommand(args[1], args.Length > 2 ? args[2] : null);
            }

            plugin.Unload();
            return 0;
        }
    }
}
