// Plain stand-in for MelonLoader, so that the mod's code runs here: the mod's base class, its
// logger, preferences held in memory, and Loader, a stand-in-only load and unload doing the
// loader's part.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }

        public string Name { get; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }

        public virtual void OnLateUpdate()
        {
        }
    }

    public static class MelonLogger
    {
        // Writes a line to the console, marked with the mod's name.
        public sealed class Instance
        {
            private readonly string name;

            internal Instance(string name) => this.name = name;

            public void Msg(string text) => Console.WriteLine("[" + name + "] " + text);

            public void Warning(string text) => Console.WriteLine("[" + name + "] [Warning] " + text);
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new MelonPreferences_Category();
    }

    public sealed class MelonPreferences_Category
    {
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name)
        {
            return new MelonPreferences_Entry<T> { Value = default_value };
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    /// <summary>Stand-in-only: the loader's part.</summary>
    public static class Loader
    {
        internal static readonly List<MelonMod> Mods = new List<MelonMod>();

        // Creates the mod that the assembly's [MelonInfo] names and initializes it.
        public static MelonMod Load(Assembly assembly)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no [MelonInfo].");
            MelonMod mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            Mods.Add(mod);
            mod.OnInitializeMelon();
            return mod;
        }

        public static void Unload(MelonMod mod)
        {
            Mods.Remove(mod);
            mod.OnDeinitializeMelon();
        }

        // Each frame, after Unity's updates.
        internal static void LateUpdate()
        {
            foreach (MelonMod mod in Mods.ToArray())
            {
                mod.OnLateUpdate();
            }
        }
    }
}
