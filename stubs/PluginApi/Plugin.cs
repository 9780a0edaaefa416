// Stand-in for the Zalbevan host's plugin API: the base class of a plugin and its action parameter.
namespace Zalbevan
{
    using System;
    using System.IO;
    using System.Reflection;

    public abstract class Plugin
    {
        /// <summary>Set by the host before it calls <see cref="Load"/>.</summary>
        public ClientApplication ClientApplication { get; set; }

        /// <summary>The assembly of the plugin's own class.</summary>
        public Assembly Assembly => this.GetType().Assembly;

        public abstract void Load();

        public abstract void Unload();

        public virtual void RunCommand(String commandName, String parameter)
        {
        }

        public virtual void ApplyAdjustment(String adjustmentName, String parameter, Int32 diff)
        {
        }

        public virtual PluginActionParameter[] GetActionParameterValues(String actionName) => null;

        public String GetPluginDataDirectory()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Zalbevan", "PluginData", this.GetType().Name);
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public class PluginActionParameter
    {
        public String Name { get; }

        public String DisplayName { get; }

        public PluginActionParameter(String name, String displayName)
        {
            this.Name = name;
            this.DisplayName = displayName;
        }
    }
}
