/*
 * Base class for plugins that talk to an Adobe application through a CEP panel. It installs or
 * removes the panel in the machine-wide CEP extensions folder and sends JavaScript to the panel's
 * local HTTP server. The server's port is read from a text file in the plugin data folder. Init
 * sets that file's path and hooks the application's stopped event, which deletes the file and
 * drops the cached HttpClient and URL. SendCepScript builds the URL and client lazily and retries
 * with fresh reads of the file when a send fails. GetCachedParameters serves action parameters,
 * falling back from a live read to a JSON cache file and then to an embedded file.
 */
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Net.Http;

    public abstract class AdobePlugin : Plugin
    {
        /// <summary>
        /// Set by Init. Until then it is null, so ReadConnectionPort finds no file and
        /// ResetConnectionFile skips the delete.
        /// </summary>
        private String connectionPortFilePath;
        /// <summary>
        /// Created on demand by the Http getter and disposed by ResetConnection; go through Http,
        /// since this field may be null.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// Null means no port has been read yet, so SendCepScript reads the port file before its
        /// next send.
        /// </summary>
        private String serverUrl;
        /// <summary>
        /// Not a TCP port: this is the last index passed to ReadConnectionPort once the file
        /// parsed, reused as the first index on the next lookup; the real port number comes from
        /// the file.
        /// </summary>
        private Int32 port;

        /// <summary>
        /// Folder name of the panel inside the extensions folder and base name of the embedded zip.
        /// </summary>
        private const String CepPanelPluginName = "com.zalbevan.cep";

        /// <summary>
        /// Gets the current <see cref="AdobeClientApplication"/>
        /// </summary>
        public AdobeClientApplication AdobeClientApplication { get => this.ClientApplication as AdobeClientApplication; }

        #region Constructor, destructor and initialization

        public AdobePlugin()
        {
        }

        /// <summary>
        /// Called when the plugin is loaded.
        /// </summary>
        public override void Load()
            => this.Init();

        /// <summary>
        /// Called when the plugin is unloaded.
        /// </summary>
        public override void Unload()
        {
            // Unsubscribing stops a later stopped event from deleting the port file.
            // ResetConnection only drops the client and URL, so the file itself stays in place.
            this.ClientApplication.ApplicationStopped -= this.OnApplicationStopped;
            this.ResetConnection();
        }

        /// <summary>
        /// Only logs the command name; the parameter is not used.
        /// </summary>
        public override void RunCommand(String commandName, String parameter)
            => Tracer.Warning("Plugin command RunCommand not implemented: " + commandName + ", ");

        public override void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
            => Tracer.Warning("Plugin command ApplyAdjustment not implemented: " + adjustmentName + ", ");

        public override PluginActionParameter[] GetActionParameterValues(String actionName)
            => base.GetActionParameterValues(actionName);
        #endregion

        #region Common code to connect to CEP application

        /// <summary>
        /// Lazily creates the shared client with a 100-second timeout (TimeSpan takes days, hours,
        /// minutes, seconds). NewConnection is raised each time a client is made: on first use and
        /// on the first use after every ResetConnection.
        /// </summary>
        internal HttpClient Http
        {
            get
            {
                if (httpClient == null)
                {
                    this.httpClient = new HttpClient();
                    this.httpClient.Timeout = new TimeSpan(0, 0, 0, 100);
                    RaiseNewConnectionEvent(EventArgs.Empty);
                }
                return this.httpClient;
            }
        }

        /// <summary>
        /// Raised from inside the Http getter, so handlers run on the thread making the first send
        /// after a reset, before that request goes out.
        /// </summary>
        public event EventHandler NewConnection;

        /// <summary>
        /// Only checks that the panel folder exists, not what it contains.
        /// </summary>
        protected Boolean CepPanelInstalled()
        {
            var extensionsDirectory = this.GetCepExtensionsDirectory();
            var installationPath = Path.Combine(extensionsDirectory, CepPanelPluginName);
            return Directory.Exists(installationPath);
        }

        #endregion

        #region Internal connect to CEP application

        private void Init()
        {
            // The port file sits directly in the plugin data folder, unlike the parameter caches,
            // which go under Profiles.
            this.connectionPortFilePath = Path.Combine(this.GetPluginDataDirectory(), "ConnectionPort.txt");

            // Clears any client or URL from an earlier load before subscribing to the stopped
            // event, once however often the plugin is loaded.
            this.ResetConnection();
            this.ClientApplication.ApplicationStopped -= this.OnApplicationStopped;
            this.ClientApplication.ApplicationStopped += this.OnApplicationStopped;
        }

        protected virtual void RaiseNewConnectionEvent(EventArgs e)
            => this.NewConnection?.Invoke(this, e);

        /// <summary>
        /// Resets the CEP connection.
        /// </summary>
        private void ResetConnectionFile()
        {
            // Nothing happens when Init has not run or the file is already gone; in that case the
            // cached client and URL are kept too.
            if (!String.IsNullOrEmpty(this.connectionPortFilePath) && File.Exists(this.connectionPortFilePath))
            {
                try
                {
                    File.Delete(this.connectionPortFilePath);
                }
                catch (Exception ex)
                {
                    Tracer.Warning(ex, "ResetConnection: Could not delete file: ");
                }
                // Reset even when the delete failed, so the next send rereads whatever file is
                // there.
                this.ResetConnection();
            }
        }

        /// <summary>
        /// Sends a script to the Adobe CEP server.
        /// </summary>
        /// <param name="script">JavaScript to send to CEP server.</param>
        /// <returns>Response from CEP server for the JavaScript sent.</returns>
        protected String SendCepScript(String script)
        {
            // An empty string is returned for every failure, the same value as a successful empty
            // reply, so callers cannot tell the two apart.
            if (!this.ClientApplication.IsRunning())
            {
                Tracer.Warning("SendCepScript: Adobe client application is not running. Cannot execute script");
                return "";
            }

            if (String.IsNullOrEmpty(this.serverUrl))
            {
                // First send after a reset: build the URL from the file using the last stored
                // index.
                if (!this.ReadConnectionPort(this.port))
                {
                    return "";
                }
            }

            if (this.SendToServer(script, out var result))
            {
                return result;
            }

            // The first send failed: drop the client, reread the file with the same index and try
            // once more.
            this.ResetConnection();
            if (!this.ReadConnectionPort(this.port))
            {
                return "";
            }
            if (this.SendToServer(script, out result))
            {
                return result;
            }

            // Last resort: try indexes 0, 1 and 2 in turn, each rereading the file. Success leaves
            // that index in port for later calls. At most five sends are made per call.
            for (var p = 0; p <= 2; p++)
            {
                if (this.ReadConnectionPort(p) && this.SendToServer(script, out result))
                {
                    return result;
                }
            }

            Tracer.Warning("SendCepScript: Exhausted retries to the CEP server. Cannot execute script.");
            return "";
        }

        private Boolean SendToServer(String script, out String result)
        {
            result = default;
            try
            {
                Tracer.Trace($"SendToServer: Sending script {script.Length} bytes to {this.serverUrl}");
                // Blocks on the async call; an HTTP error status throws, and fails like any other
                // exception.
                var response = this.Http.PostAsync(this.serverUrl, new StringContent(script)).Result;
                response.EnsureSuccessStatusCode();
                // Result blocks the calling thread until the body is read, bounded by the client's
                // 100-second timeout.
                result = response.Content.ReadAsStringAsync().Result;
                Tracer.Trace("SendToServer: Result: " + result);
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning("SendToServer: Exception when calling to " + this.serverUrl, ex);
                // Failure always yields an empty result, never null.
                result = "";
                return false;
            }
        }

        /// <summary>
        /// Drops the client and URL but keeps port and the port file, so the next send rereads the
        /// file starting from the same index.
        /// </summary>
        public void ResetConnection()
        {
            this.httpClient?.Dispose();
            this.httpClient = null;
            this.serverUrl = null;
        }

        /// <summary>
        /// Gets the folder that Adobe applications load CEP extensions from.
        /// </summary>
        /// <returns>CEP extensions folder.</returns>
        private String GetCepExtensionsDirectory()
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Adobe", "CEP", "extensions");

        /// <summary>
        /// Returns true only when the embedded zip was found and extracted into a fresh panel
        /// folder. Any exception is logged and gives false.
        /// </summary>
        protected Boolean InstallCepPanel()
        {
            try
            {
                Tracer.Trace("InstallCepPanel: Installing CEP extension.");
                // Uninstall first so extraction starts from an empty folder; its result is not
                // checked, as a folder left behind is removed again below.
                this.UninstallCepPanel();

                var zipFileName = $"{CepPanelPluginName}.zip";
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // An empty result means the zip is not embedded. Nothing is installed then, and
                // the panel removed above stays removed.
                var zipResourceName = assembly.FindFile($"CepPanel/{zipFileName}");
                if (String.IsNullOrEmpty(zipResourceName))
                {
                    Tracer.Warning("Could not find CEP Panel zip file.");
                    return false;
                }

                var extensionsDirectory = this.GetCepExtensionsDirectory();
                using (var tmp = new TemporaryDirectory())
                {
                    var zipTmp = Path.Combine(tmp.DirectoryPath, zipFileName);
                    // The zip is copied out of the assembly into a temporary folder because
                    // ZipFile extracts from a file path; the copy lives only inside the using
                    // block.
                    assembly.ExtractFile(zipResourceName, zipTmp);

                    var installDirectory = Path.Combine(extensionsDirectory, CepPanelPluginName);

                    // The folder is removed again in case the earlier uninstall failed, since
                    // ExtractToDirectory throws when a file it would write already exists.
                    if (Directory.Exists(installDirectory))
                    {
                        Tracer.Trace($"Removing folder: {installDirectory}");
                        Directory.Delete(installDirectory, true);
                    }

                    if (!Directory.Exists(installDirectory))
                    {
                        Tracer.Trace($"Creating folder: {installDirectory}");
                        Directory.CreateDirectory(installDirectory);
                    }

                    Tracer.Trace($"Extracting zip file: {installDirectory}");
                    System.IO.Compression.ZipFile.ExtractToDirectory(zipTmp, installDirectory);
                }

                Tracer.Trace("Finished Installing CEP Extension");
                return true;
            }
            catch (Exception ex)
            {
                Tracer.Warning("Exception when Installing CEP extension.", ex);
                return false;
            }
        }

        /// <summary>
        /// Also returns true when the panel was not installed. It returns false only when the
        /// delete throws, which can leave a partly removed folder.
        /// </summary>
        protected Boolean UninstallCepPanel()
        {
            Tracer.Trace("Check if the CEP Panel is installed");
            try
            {
                var extensionsDirectory = this.GetCepExtensionsDirectory();
                var installDirectory = Path.Combine(extensionsDirectory, CepPanelPluginName);
                if (Directory.Exists(installDirectory))
                {
                    Tracer.Trace($"Removing folder: {installDirectory}");
                    Directory.Delete(installDirectory, true);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning("Exception when removing CEP Panel: ", ex);
                return false;
            }
            Tracer.Trace("Finished removing CEP Panel");
            return true;
        }

        private Boolean ReadConnectionPort(Int32 port)
        {
            try
            {
                Tracer.Trace($"ReadConnectionPort: Reading port: {port}");
                if (!File.Exists(this.connectionPortFilePath))
                {
                    Tracer.Warning("ReadConnectionPort: Connection port file not found");
                    return false;
                }

                if (!Int32.TryParse(File.ReadAllText(this.connectionPortFilePath).Trim(), out var p))
                {
                    Tracer.Warning("ReadConnectionPort: Could not parse value");
                    return false;
                }
                // Stored only after the file parsed and before the switch, so the next
                // SendCepScript starts from this index whatever the switch returns.
                this.port = port;

                // Indexes 0, 1 and 2 all build the same localhost URL from the file's number. Any
                // other index logs an error and leaves serverUrl unchanged.
                switch (this.port)
                {
                    case 0:
                        this.serverUrl = $"http://localhost:{p}";
                        return true;

                    case 1:
                        this.serverUrl = $"http://localhost:{p}";
                        return true;

                    case 2:
                        this.serverUrl = $"http://localhost:{p}";
                        return true;

                    default:
                        Tracer.Error($"ReadConnectionPort: Invalid port: {port}");
                        return false;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warning(ex, "ReadConnectionPort: Exception trying to read Comection Port");
                return false;
            }
        }

        /// <summary>
        /// Builds &lt;plugin data&gt;/Profiles/&lt;assemblyName&gt;, the folder GetCachedParameters
        /// writes its JSON caches into.
        /// </summary>
        private String GetConnectionPortPath(String assemblyName)
            => Path.Combine(this.GetPluginDataDirectory(), "Profiles", assemblyName);

        #endregion

        #region Plugin and Plugin Action Parameters

        /// <summary>
        /// Gets the cached parameters.
        /// </summary>
        /// <param name="parametersName">Name of the parameters.</param>
        /// <param name="parametersRead">Whether the parameters have been read or not.</param>
        /// <param name="parameters">Passed by reference. The parameters already found.</param>
        /// <param name="readFunction">The function to be called to read the parameters.</param>
        /// <param name="parseFunction">The function to parse the contents from <paramref name="readFunction"/>.</param>
        /// <returns><see cref="PluginActionParameter[]"/> or null (if parameter name not found).</returns>
        protected PluginActionParameter[] GetCachedParameters(String parametersName, ref Boolean parametersRead, ref PluginActionParameter[] parameters, Func<String> readFunction, Func<String,PluginActionParameter[]> parseFunction)
        {
            // The lock serialises every cache lookup of this plugin, so readFunction and the
            // cache-file write never run twice at once. The ref arguments are the caller's own
            // cache fields and are updated in place.
            lock (this.cachedParametersLock)
            {
                var contents = "";
                // With a non-empty cache, a previous good read returns it at once. Otherwise one
                // fresh read is tried, and an empty result keeps the cache instead of falling back
                // to files.
                if (parameters != null && parameters.Length != 0)
                {
                    // Reading the parameters from the SDK is an expensive operation.
                    // Only request the parameters if it was not read already.
                    if (parametersRead)
                    {
                        Tracer.Trace("GetCachedParameters: NOT Reading parameters: " + parametersName);
                        return parameters;
                    }
                    contents = readFunction();
                    parametersRead = !String.IsNullOrEmpty(contents);
                    if (!parametersRead)
                    {
                        Tracer.Trace("GetCachedParameters: NOT Reading parameters: " + parametersName + ". Keeping cached parameters");
                        return parameters;
                    }
                }

                Tracer.Trace("GetCachedParameters: Reading parameters: " + parametersName);
                // Reached with a null or empty cache, or after a good fresh read above. A null
                // cache with parametersRead already true skips readFunction, so contents stays
                // empty and the cache file is used.
                if (!parametersRead)
                {
                    contents = readFunction();
                    parametersRead = !String.IsNullOrEmpty(contents);
                }

                var profileFolder = Path.Combine(this.GetPluginDataDirectory(), "Profiles");
                Tracer.Trace("GetCachedParameters: Profile folder: " + profileFolder);
                // A failed create is only logged; the cache file is then not found, or its write
                // fails and is logged below.
                if (!Directory.Exists(profileFolder))
                {
                    try
                    {
                        Directory.CreateDirectory(profileFolder);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning("GetCachedParameters: Could not create profiles folder", ex);
                    }
                }

                var jsonFile = Path.Combine(profileFolder, $"{parametersName}.json");
                Tracer.Trace("GetCachedParameters: jsonFile path: " + jsonFile);

                // Fallback order: a fresh read is saved to Profiles/<name>.json. Without one, that
                // file from an earlier successful read is used. If both are empty, the embedded
                // <name>.json below is used.
                if (String.IsNullOrEmpty(contents))
                {
                    try
                    {
                        if (File.Exists(jsonFile))
                        {
                            contents = File.ReadAllText(jsonFile);

                            Tracer.Trace($"GetCachedParameters: Could not get parameters from SDK. Using cache file");
                        }
                        else
                        {
                            Tracer.Trace($"GetCachedParameters: No SDK parameters and no cache file found.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning(ex, "GetCachedParameters: Tried reading parameters from cache");
                    }
                }
                else
                {
                    Tracer.Trace("GetCachedParameters: Saving parameters to cache file");
                    try
                    {
                        File.WriteAllText(jsonFile, contents);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Warning(ex, "GetCachedParameters: Could not save parameters to cache file");
                    }
                }

                if (String.IsNullOrEmpty(contents))
                {
                    var path = this.Assembly.FindFile($"{parametersName}.json");
                    if (String.IsNullOrEmpty(path))
                    {
                        Tracer.Warning("GetCachedParameters: Embedded parameters file not found");
                    }
                    else
                    {
                        contents = this.Assembly.ReadTextFile(path);
                        Tracer.Trace("GetCachedParameters: Getting parameters from embedded file");
                    }
                }

                // Null when every source was empty. The parsed array, possibly empty, becomes the
                // caller's cache, and a null or empty cache sends the next call past the early
                // return.
                parameters = String.IsNullOrEmpty(contents) ? null : parseFunction(contents);
                return parameters;
            }
        }

        /// <summary>
        /// When the application stops, the port file is deleted and the connection reset, so no
        /// send reuses the old port; sends fail until the file exists again.
        /// </summary>
        private void OnApplicationStopped(Object sender, ClientApplicationChangedEventArgs e)
            => this.ResetConnectionFile();

        /// <summary>
        /// Used only by GetCachedParameters.
        /// </summary>
        private readonly Object cachedParametersLock = new Object();

        #endregion
    }
}
