// Stand-in for BepInEx, the game's plug-in loader: only the attributes, the log source and the
// IL2CPP plug-in base class that the plug-in uses. It loads nothing; the host (example/) does.
using System;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string guid, DependencyFlags flags)
        {
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// Writes each message to the console, tagged with its level and the source name.
    /// </summary>
    public class ManualLogSource
    {
        readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ": " + _sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new Logging.ManualLogSource(metadata != null ? metadata.Name : GetType().Name);
        }

        public Logging.ManualLogSource Log { get; }

        public abstract void Load();
    }
}
