// Stand-in for the Zalbevan host's plugin API: the application that a plugin works with.
namespace Zalbevan
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;

    public enum ClientApplicationStatus
    {
        NotInstalled,
        Installed,
    }

    public class ClientApplicationChangedEventArgs : EventArgs
    {
    }

    public abstract class ClientApplication
    {
        public event EventHandler<ClientApplicationChangedEventArgs> ApplicationStopped;

        protected virtual String GetProcessName() => null;

        protected virtual String GetBundleName() => null;

        protected virtual String GetExecutablePath() => null;

        public virtual ClientApplicationStatus GetApplicationStatus()
            => File.Exists(this.GetExecutablePath()) ? ClientApplicationStatus.Installed : ClientApplicationStatus.NotInstalled;

        /// <summary>The bundle name on macOS, else the process name; empty names are left out.</summary>
        public String[] GetProcessOrBundleNames()
            => new[] { Helpers.IsMacintosh() ? this.GetBundleName() : this.GetProcessName() }
                .Where(name => !String.IsNullOrEmpty(name))
                .ToArray();

        public Boolean IsRunning()
            => this.GetProcessOrBundleNames().Any(name =>
            {
                var processes = Process.GetProcessesByName(name);
                foreach (var process in processes)
                {
                    process.Dispose();
                }
                return processes.Length > 0;
            });

        /// <summary>Called by the host when it starts the application.</summary>
        public String GetExecutableToStart() => this.GetExecutablePath();

        /// <summary>Called by the host when the application has stopped.</summary>
        public void ReportApplicationStopped()
            => this.ApplicationStopped?.Invoke(this, new ClientApplicationChangedEventArgs());
    }
}
