// Stand-in for the AMS PRO host (a CAD program that can't be had here): the add-in contract
// that the host hands to an add-in. Only what the add-in calls.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace AMSPRO
{
    public enum AmsLanguage { English, Arabic, Russian }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddInAttribute : Attribute
    {
        public AddInAttribute(string name) { Name = name; }
        public string Name { get; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string Author { get; set; }
        public string Category { get; set; }
        public int Order { get; set; }
        public string Description { get; set; }
        public string MinApiVersion { get; set; }
    }

    public sealed class AddInDisplayInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
    }

    public interface IAddInV2
    {
        string Name { get; }
        string Description { get; }
        string Version { get; }
        string Author { get; }
        Image Icon { get; }
        void Initialize(AMSAPI api);
        void OnLoaded(IAddInContext context);
        bool CanExecute();
        void Execute();
        void Shutdown();
    }

    public interface IAddInLocalized
    {
        AddInDisplayInfo GetDisplayInfo(AmsLanguage language);
    }

    public interface IAddInContext
    {
        AMSAPI Host { get; }
        AddInSettings Settings { get; }
    }

    /// <summary>An add-in's remembered values, kept as key=value lines in one file.</summary>
    public sealed class AddInSettings
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public AddInSettings(string path)
        {
            this.path = path;
            if (!File.Exists(path)) return;
            foreach (var line in File.ReadAllLines(path))
            {
                int eq = line.IndexOf('=');
                if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }

        /// <summary>The stored value, or null when the key was never set.</summary>
        public string GetValue(string key) => values.TryGetValue(key, out var v) ? v : null;

        public void SetValue(string key, string value) => values[key] = value ?? "";

        public void Save() => File.WriteAllLines(path, values.Select(kv => kv.Key + "=" + kv.Value));
    }
}
