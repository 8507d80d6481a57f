// Stand-in for RhinoCommon's plug-in base and persistent settings (Rhino.PlugIns, Rhino). The host loads a
// plug-in as Rhino does (Rhino.Runtime.Host): it creates the PlugIn subclass and every command, then OnLoad.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
    public class PlugInInfo
    {
        internal PlugInInfo(string name) { Name = name; }
        public string Name { get; }
    }

    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }
    public enum PlugInLoadTime { Disabled = 0, AtStartup = 1, WhenNeeded = 2, WhenNeededIgnoreDockingBars = 6, WhenNeededOrOptionsDialog = 10, WhenNeededOrTabbedDockBar = 18 }

    public abstract class PlugIn
    {
        internal static readonly List<PlugIn> Loaded = new List<PlugIn>();
        internal readonly List<Command> Commands = new List<Command>();
        PersistentSettings _settings;

        /// <summary>
        /// The id comes from the assembly's Guid attribute, as in RhinoCommon; when that attribute
        /// is missing, this stub makes an id from an MD5 hash of the subclass's full name, a
        /// fallback RhinoCommon does not have.
        /// </summary>
        public Guid Id => GetType().Assembly.GetCustomAttributes(typeof(GuidAttribute), false).OfType<GuidAttribute>()
            .Select(a => new Guid(a.Value)).DefaultIfEmpty(GuidFromName()).First();
        Guid GuidFromName()
        {
            var bytes = new System.Security.Cryptography.MD5CryptoServiceProvider().ComputeHash(System.Text.Encoding.UTF8.GetBytes(GetType().FullName));
            return new Guid(bytes);
        }
        public string Name => GetType().Assembly.GetName().Name;
        public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
        public PersistentSettings Settings => _settings ?? (_settings = new PersistentSettings());
        public Command[] GetCommands() => Commands.ToArray();
        /// <summary>What the host knows of a loaded plug-in; null for one it has not loaded.</summary>
        public static PlugInInfo GetPlugInInfo(Guid pluginId) =>
            Loaded.Where(p => p.Id == pluginId).Select(p => new PlugInInfo(p.Name)).FirstOrDefault();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual void OnShutdown() { }
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        internal LoadReturnCode CallOnLoad(ref string errorMessage) => OnLoad(ref errorMessage);
        internal void CallOnShutdown() => OnShutdown();
        internal bool CallShouldWriteDocument(FileWriteOptions options) => ShouldCallWriteDocument(options);
        internal void CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) => WriteDocument(doc, archive, options);
        internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) => ReadDocument(doc, archive, options);
    }
}

namespace Rhino
{
    /// <summary>Settings kept in memory for the life of the host, per plug-in and per command.</summary>
    public class PersistentSettings
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        T Get<T>(string key, T defaultValue) => _values.TryGetValue(key, out var v) && v is T t ? t : defaultValue;
        public double GetDouble(string key, double defaultValue) => Get(key, defaultValue);
        public void SetDouble(string key, double value) => _values[key] = value;
        public bool GetBool(string key, bool defaultValue) => Get(key, defaultValue);
        public void SetBool(string key, bool value) => _values[key] = value;
        public string GetString(string key, string defaultValue) => Get(key, defaultValue);
        public void SetString(string key, string value) => _values[key] = value;
        public bool TryGetDouble(string key, out double value) { value = Get(key, 0.0); return _values.TryGetValue(key, out var v) && v is double; }
        public void SetEnumValue<T>(string key, T enumValue) where T : struct, IConvertible => _values[key] = enumValue.ToString();
        public bool TryGetEnumValue<T>(string key, out T enumValue) where T : struct, IConvertible
        {
            enumValue = default(T);
            return _values.TryGetValue(key, out var v) && v is string s && Enum.TryParse(s, out enumValue);
        }
    }
}
