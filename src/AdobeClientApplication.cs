/*
 * Wraps one Adobe product, chosen by its sap code, as a client application. The constructor reads
 * the installed-product list once. The name, path and status overrides then answer from the latest
 * matching version it stored. When no version matches, the names and the path come back null and
 * the status is NotInstalled.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Linq;

    public class AdobeClientApplication : ClientApplication
    {
        public AdobeProduct LatestInstalledVersion { get; private set; }

        public AdobeProduct[] AllInstalledVersions { get; private set; }

        public AdobeClientApplication(String sapCode)
        {
            // The product list is read only here, so the properties keep what was installed when
            // this instance was made.
            var adobeProducts = new AdobeProducts();
            adobeProducts.Read();
            this.LatestInstalledVersion = adobeProducts.GetProduct(sapCode);
            this.AllInstalledVersions = adobeProducts.GetProducts(sapCode);
        }

        protected override String GetBundleName()
            => this.LatestInstalledVersion?.BundleName;

        protected override String GetProcessName()
            => this.LatestInstalledVersion?.ProcessName;

        protected override String GetExecutablePath()
        {
            var path = this.LatestInstalledVersion?.InstallationDirectory;
            if (String.IsNullOrEmpty(path))
            {
                Tracer.Warning("AdobeClientApplication.GetExecutablePath: Installation directory not found");
                return null;
            }
            // Only the first name is tried. ChangeExtension turns "Foo.app" or "Foo" into
            // "Foo.exe". That file is searched for in every subfolder of the install directory,
            // and the first hit wins.
            var name = this.GetProcessOrBundleNames().FirstOrDefault();
            if (String.IsNullOrEmpty(name))
            {
                Tracer.Warning("AdobeClientApplication.GetExecutablePath: Process or bundle name not found");
                return null;
            }
            name = Path.ChangeExtension(name, ".exe");
            var executable = new DirectoryInfo(path).GetFiles(name, SearchOption.AllDirectories).FirstOrDefault()?.FullName;
            if (String.IsNullOrEmpty(executable))
            {
                Tracer.Warning("AdobeClientApplication.GetExecutablePath: Executable not found");
                return null;
            }
            return executable;
        }

        public override ClientApplicationStatus GetApplicationStatus()
            => this.LatestInstalledVersion == null ? ClientApplicationStatus.NotInstalled : ClientApplicationStatus.Installed;
    }
}
