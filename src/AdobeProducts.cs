/*
 * Builds a list of installed Adobe products from local files and answers lookups on it. Read
 * clears the list and runs three steps in order. First it reads an SQLite database, where the
 * product_def rows create the products and the product_info rows fill in their fields. Next it
 * parses each package file under the PDApp folder with XmlDocument and enriches the product whose
 * AmtConfigAppId matches. Last, on Windows, it derives missing process names. The static
 * _isWritten flag is shared by every instance, so the product dump is traced at most once per
 * process.
 */
namespace Zalbevan;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Vurdalakov.SqliteParser;

public class AdobeProducts
{
    private readonly List<AdobeProduct> _products = new();

    public AdobeProducts() { }

    /// <summary>
    /// Static and never reset, so once any instance has traced its dump, later Read calls on any
    /// instance skip the dump.
    /// </summary>
    private static bool _isWritten;

    #region Public Methods

    /// <summary>Gets the installed Adobe products.  Not read-only, intended for caller to further populate/alter</summary>
    public AdobeProduct[] GetProducts()
        => this._products.ToArray();

    /// <summary>
    /// Returns the products matching the SAP code, ordered from the highest padded version to the
    /// lowest.
    /// </summary>
    public AdobeProduct[] GetProducts(string sapCode)
        => this.GetProductsImpl(sapCode).ToArray();

    /// <summary>
    /// Returns the highest-versioned match, or null when nothing matches.
    /// </summary>
    public AdobeProduct GetProduct(string sapCode)
        => this.GetProductsImpl(sapCode).FirstOrDefault();

    /// <summary>Reads installed Adobe products - root method that is normally only called internally</summary>
    public int Read()
    {
        StringBuilder productDump = null;
        // Clearing first means repeated Read calls replace the list rather than append to it.
        this._products.Clear();
        try
        {
            // The order matters: the JSON step finds products by the AmtConfigAppId set here, and
            // the process-name step runs last so names taken from JSON are not overwritten.
            this.ReadAmtConfigFile();
            this.ReadAmtPackagesJson();
            this.FillInExecutablePaths();

            // The dump is built only while the flag is unset, and the flag is set only after the
            // trace calls succeed.
            if (!_isWritten)
            {
                productDump = new();
                productDump.AppendLine("  Read Products  ");
                foreach (var product in this._products)
                {
                    productDump.AppendLine($@"{product.SapCode}, {product.IsVisible}, {product.ProductVersion}, {product.BuildVersion}, {product.DisplayName}, {product.DisplayName}, {product.ProcessName}, {product.BundleName}, {product.Language}, {product.InstallationDirectory}, {product.ExecutableFilePath}");
                }

                Tracer.Trace($"{this._products.Count} products read by AdobeProducts::Read");
                Tracer.WriteLine(productDump.ToString());
                _isWritten = true;
            }
        }
        catch (Exception ex)
        {
            Tracer.Warning("AdobeProducts::Read(): Failed reading products", ex);
        }
        // The count is returned even after a failure, and then reflects whatever the steps added
        // before the exception.
        return this._products.Count;
    }

    private IEnumerable<AdobeProduct> GetProductsImpl(string sapCode)
        => this._products
            .Where(m => this.MatchesSapCode(m.SapCode, sapCode))
            .OrderByDescending(m => this.PadVersion(m.ProductVersion));

    /// <summary>
    /// Builds a sort key by left-padding each part to three digits and adding zero parts up to
    /// four. With parts "24" and "1" the key is "024.001.000.000.", and with "3" it is
    /// "003.000.000.000.", so under the descending order 24.1 comes before 3.
    /// </summary>
    private string PadVersion(string sourceVersion)
    {
        var result = "";
        var parts = sourceVersion.SplitCsv('.');
        foreach (var part in parts)
        {
            result += part.PadLeft(3, '0') + ".";
        }
        for (var idx = parts.Length; idx < 4; idx += 1)
        {
            result += "000.";
        }

        return result;
    }

    /// <summary>
    /// Besides the exact code, a product code ending in an extra "B" or "F" also matches, so the
    /// filter "ABC" accepts "ABC", "ABCB" and "ABCF".
    /// </summary>
    private bool MatchesSapCode(string productSapCode, string sapCode)
        => productSapCode.EqualsNoCase(sapCode)
           || productSapCode.EqualsNoCase(sapCode + "B")
           || productSapCode.EqualsNoCase(sapCode + "F");

    #endregion

    #region Internal/Private Methods

    /// <summary>
    /// Fills a process name only when none was set and an executable path exists, and only on
    /// Windows. For example, "C:\App\Photo.exe" gives "Photo".
    /// </summary>
    private void FillInExecutablePaths()
    {
        if (Helpers.IsWindows())
        {
            foreach (var product in this._products)
            {
                if (string.IsNullOrEmpty(product.ProcessName) && !string.IsNullOrEmpty(product.ExecutableFilePath))
                {
                    product.ProcessName = Path.GetFileNameWithoutExtension(product.ExecutableFilePath);
                }
            }
        }
    }

    /// <summary>
    /// Columns 0 to 2 hold the SAP code, product version and processor family; if any is missing or
    /// empty all three come back null.
    /// </summary>
    internal static (string sapCode, string productVersion, string processorFamily) ExtractKeyFields(Field[] fields)
    {
        // Reading indexes 0 to 2 requires at least three fields, otherwise the indexing throws.
        var sapCode = fields[0].Value as string;
        var productVersion = fields[1].Value as string;
        var processorFamily = fields[2].Value as string;
        if (string.IsNullOrEmpty(sapCode)
            || string.IsNullOrEmpty(productVersion)
            || string.IsNullOrEmpty(processorFamily))
        {
            return (null, null, null);
        }
        return (sapCode, productVersion, processorFamily);
    }

    /// <summary>
    /// Joins the three key columns with "|", so "ABC", "1.0" and "64" give "ABC|1.0|64". It returns
    /// null when ExtractKeyFields rejects the row.
    /// </summary>
    internal static string BuildKey(Field[] fields)
    {
        var (sapCode, productVersion, processorFamily) = ExtractKeyFields(fields);
        if (sapCode is null)
        {
            return null;
        }
        return $"{sapCode}|{productVersion}|{processorFamily}";
    }

    /// <summary>
    /// Used by CaptureFromJson and returns the first product whose AmtConfigAppId matches, or null.
    /// </summary>
    private AdobeProduct GetProductByAppId(string appId)
    {
        return this._products
            .FirstOrDefault(m => m.AmtConfigAppId.EqualsNoCase(appId));
    }

    #endregion

    /// <summary>
    /// Creates a fresh instance, reads it, and formats every product, or only those matching
    /// sapCode, as a block of "Name: value" lines between separator rows.
    /// </summary>
    public static string GetProductInfo(string sapCode = null)
    {
        var adobeProducts = new AdobeProducts();
        adobeProducts.Read();

        var products = string.IsNullOrEmpty(sapCode)
            ? adobeProducts.GetProducts()
            : adobeProducts.GetProducts(sapCode);
        var result = new StringBuilder();
        result.AppendLine("=========================");
        if (string.IsNullOrEmpty(sapCode))
        {
            result.AppendLine($"{products.Length} my products");
        }
        else
        {
            result.AppendLine($"{products.Length} my products (SAP code filter: '{sapCode}')");
        }
        result.AppendLine("=========================");
        foreach (var product in products)
        {
            result.AppendLine($"SapCode: {product.SapCode}");
            result.AppendLine($"ProcessorFamily: {product.ProcessorFamily}");
            result.AppendLine($"Language: {product.Language}");
            result.AppendLine($"ProductVersion: {product.ProductVersion}");
            result.AppendLine($"BaseVersion: {product.BaseVersion}");
            result.AppendLine($"BuildVersion: {product.BuildVersion}");
            result.AppendLine($"AmtConfigAppId: {product.AmtConfigAppId}");
            result.AppendLine($"BridgeTalkCode: {product.BridgeTalkCode}");
            result.AppendLine($"DisplayName: {product.DisplayName}");
            result.AppendLine($"IsVisible: {product.IsVisible}");
            result.AppendLine($"ProcessName: {product.ProcessName}");
            result.AppendLine($"BundleName: {product.BundleName}");
            result.AppendLine($"InstallationDirectory: {product.InstallationDirectory}");
            result.AppendLine($"ExecutableFilePath: {product.ExecutableFilePath}");
            result.AppendLine($"InstallDir: {product.InstallDir}");
            result.AppendLine($"AppLaunch: {product.AppLaunch}");
            result.AppendLine("=========================");
        }
        return result.ToString();
    }

    private void ReadAmtConfigFile()
    {
        string path = null;
        try
        {
            path = this.GetAmtConfigFilePath();
            Tracer.Trace("Reading AMT config file '" + path + "'");

            if (!File.Exists(path))
            {
                Tracer.Warning("INFO** No Adobe config AMT file exists");
                return;
            }

            var filteredProducts = new Dictionary<string, AdobeProduct>(); // one entry per product key

            // First pass: every valid product_def row creates an AdobeProduct that holds only its
            // key fields.
            using (var sqliteFileReader = new SqliteFileReader(path))
            {
                sqliteFileReader.TableRecordRead += (sender, e) =>
                {
                    // A later product_def row with the same SAP code, version and processor family
                    // replaces the earlier entry, so each key keeps only its last row.
                    var key = BuildKey(e.Fields);
                    if (key is null)
                    {
                        return;
                    }
                    var (sapCode, productVersion, processorFamily) = ExtractKeyFields(e.Fields);
                    filteredProducts[key] = new AdobeProduct(sapCode, productVersion, processorFamily);
                };
                sqliteFileReader.ReadTable("product_def");
            }

            // Second pass: it runs after every product_def row is in the dictionary, so an info
            // row can attach to its product whatever the row order. Rows without a known key are
            // skipped.
            using (var sqliteFileReader = new SqliteFileReader(path))
            {
                sqliteFileReader.TableRecordRead += (sender, e) =>
                {
                    var key = BuildKey(e.Fields);
                    var product = key != null && filteredProducts.ContainsKey(key) ? filteredProducts[key] : null;
                    if (product is null)
                    {
                        return;
                    }
                    // Each product_info row holds one name/value pair in columns 3 and 4. Names
                    // that no case handles are ignored, and a later row with the same name
                    // overwrites an earlier one.
                    var fieldName = e.Fields[3].Value as string;
                    var value = e.Fields[4].Value as string;
                    switch (fieldName)
                    {
                        case "displayName":
                            product.DisplayName = value;
                            break;
                        case "mainAppEXE":
                            product.AppLaunch = value;
                            break;
                        case "installPath":
                            product.InstallDir = value;
                            break;
                        case "baseVersion":
                            product.BaseVersion = value;
                            break;
                        case "processorLang":
                            product.Language = value;
                            break;
                        case "buildVersion":
                            product.BuildVersion = value;
                            break;
                        case "amtConfigAppId":
                            product.AmtConfigAppId = value;
                            break;
                        case "isVisible":
                            // The product is visible only when the stored value equals "true".
                            product.IsVisible = value.EqualsNoCase("true");
                            break;
                    }
                };
                sqliteFileReader.ReadTable(@"product_info");
            }

            foreach (var product in filteredProducts)
            {
                // Expands the "[installPath]" placeholder in the launch value with the install
                // directory, for example "[installPath]\Photo.exe" with "C:\App" gives
                // "C:\App\Photo.exe".
                if (!string.IsNullOrEmpty(product.Value.AppLaunch))
                {
                    product.Value.ExecutableFilePath = product.Value.AppLaunch?.ReplaceNoCase(@"[installPath]", product.Value.InstallDir);
                }

                // Falls back to the install directory when no executable path was built.
                var exeValue = product.Value.ExecutableFilePath ?? product.Value.InstallDir;
                // A path containing "LanguagePacks" is cut after that word; e.g.
                // "C:\App\LanguagePacks\x" becomes "C:\App\LanguagePacks".
                var languagePacksIndex = exeValue?.IndexOf("LanguagePacks") ?? -1;
                if (languagePacksIndex > 0)
                {
                    exeValue = exeValue.Substring(0, languagePacksIndex + 13);
                }

                // Everything after the first ".exe" is dropped, so "C:\App\Photo.exe /x" becomes
                // "C:\App\Photo.exe"; a match at index 0 is left alone.
                var exeIndex = exeValue?.IndexOf(@".exe") ?? -1;
                if (exeIndex > 0)
                {
                    exeValue = exeValue.Substring(0, exeIndex + 4);
                }

                // On Windows, a value that names an existing file is reduced to its folder, so
                // "C:\App\Photo.exe" becomes "C:\App". A directory or a missing path is kept as it
                // is.
                if (!string.IsNullOrEmpty(exeValue))
                {
                    if (Helpers.IsWindows())
                    {
                        if (File.Exists(exeValue))
                        {
                            exeValue = Path.GetDirectoryName(exeValue);
                        }
                    }
                }

                product.Value.InstallationDirectory = exeValue;
            }

            // The list is replaced only after every step above succeeded. After an exception the
            // list keeps whatever it held before.
            this._products.Clear();
            this._products.AddRange(filteredProducts.Values);
        }
        catch (Exception exception)
        {
            Tracer.Error("Failed reading AMT config file", exception);
        }
    }

    /// <summary>
    /// Uses the user's Library/Application Support folder on macOS and the 32-bit Program Files
    /// "Common Files" folder elsewhere, then appends Adobe/AMT/config/database.sqlite.
    /// </summary>
    private string GetAmtConfigFilePath()
        => Path.Combine(
            Helpers.IsMacintosh() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support") : Path.Combine(Win32Helpers.GetProgramFiles32(), "Common Files"),
            "Adobe",
            "AMT", "config",
            "database.sqlite"
        );

    /// <summary>
    /// A missing folder is logged as a warning, and other failures as errors. Errors inside a
    /// single file are caught by CaptureFromJson, so one bad file does not stop the files after it.
    /// </summary>
    private void ReadAmtPackagesJson()
    {
        try
        {
            var di = new DirectoryInfo(this.GetUcfPackagesFolder());
            foreach (var fi in di.EnumerateFiles("*.json"))
            {
                this.CaptureFromJson(fi.FullName);
            }
        }
        catch (DirectoryNotFoundException ex)
        {
            Tracer.Warning(ex, "INFO** Adobe suites fetch result: should only mean that Adobe is not installed, correct if no Adobe suites installed");
        }
        catch (Exception ex)
        {
            Tracer.Error("INFO** Adobe suites fetch result: should only mean that Adobe is not installed, correct if no Adobe suites installed", ex);
        }
    }

    /// <summary>
    /// Matches the file's product_code attribute to a product's AmtConfigAppId. Files with no
    /// matching product are traced and skipped.
    /// </summary>
    private void CaptureFromJson(string path)
    {
        AdobeProduct product = null;
        XmlDocument doc;
        XmlNode details;
        try
        {
            doc = new();
            doc.Load(path);
            var adobeCode = doc.SelectSingleNode("//product_definition/product")?.Attributes["product_code"]?.Value; // com.adobe.product
            product = this.GetProductByAppId(adobeCode);
            if (product is null)
            {
                Tracer.Warning($"--> { adobeCode }...");
                return;
            }

            // The platform value read from the seti_value record also names the child element
            // under product_version_info that holds the details. When that element is missing, the
            // database values stay as they are.
            product.BridgeTalkCode = GetJson("detected_platform_architecture");
            details = doc.SelectSingleNode($"//product_version_info/{product.BridgeTalkCode}");
            if (details is null)
            {
                return;
            }
            // GetDetail returns null for an absent key, so a missing entry clears the value the
            // database set.
            product.DisplayName = GetDetail("product_version_name");
            product.ProcessName = GetDetail("launch_entry_point_name");
            product.BundleName = GetDetail("detected_install_name");
        }
        catch (Exception ex)
        {
            Tracer.Error("Error loading suites data", ex);
        }

        // Both local functions capture doc and details. They are called only after those variables
        // are assigned inside the try block.
        string GetJson(string name)
            => doc.SelectSingleNode($"//descendant::record[col[1]=\"seti_value\"]/col[2]/{name}")?.InnerText;

        string GetDetail(string name)
            => details.SelectSingleNode($"descendant::preferencesKeyValue[KeyName=\"{name}\"]/Value")?.InnerText;
    }

    /// <summary>
    /// Shares its base folder with the config path and appends Adobe/OOBE/PDApp.
    /// </summary>
    private string GetUcfPackagesFolder()
     => Path.Combine(
                Helpers.IsMacintosh() ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support") : Path.Combine(Win32Helpers.GetProgramFiles32(), "Common Files"),
                "Adobe",
                "OOBE", "PDApp"
            );
}
