/*
 * Holds what is known about one installed Adobe product version. Sap code, version and processor
 * family are fixed at construction. The names, folders and flags are filled in afterwards, within
 * the assembly or, for InstallDir and AppLaunch, by any caller.
 */
namespace Zalbevan
{
    using System;

    public class AdobeProduct
    {
        public String SapCode { get; }

        public String ProductVersion { get; }

        public String ProcessorFamily { get; }

        public String BaseVersion { get; internal set; }

        public String Language { get; internal set; }

        public String BuildVersion { get; internal set; }

        public String AmtConfigAppId { get; internal set; }

        public String BridgeTalkCode { get; internal set; }

        public String InstallDir { get; set; }

        public String AppLaunch { get; set; }

        /// <summary>
        /// AdobeClientApplication reads this, not InstallDir, to find the executable; it stays null
        /// until set.
        /// </summary>
        public String InstallationDirectory { get; internal set; }

        public String ExecutableFilePath { get; internal set; }

        public String DisplayName { get; internal set; }
        public String ProcessName { get; internal set; }
        public String BundleName { get; internal set; }
        public Boolean IsVisible { get; internal set; }

        public AdobeProduct(String sapCode, String productVersion, String processorFamily)
        {
            this.SapCode = sapCode;
            this.ProductVersion = productVersion;
            this.ProcessorFamily = processorFamily;
        }
    }
}
