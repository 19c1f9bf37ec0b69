// Stand-in for the plug-in loader (BepInEx, IL2CPP flavour): plug-in attributes, the plug-in base
// class, config files, log sources and the chainloader's load step. It hooks no game process.
using BepInEx.Configuration;
using BepInEx.Core.Logging.Interpolation;
using BepInEx.Logging;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
	{
		public string GUID { get; } = GUID;
		public string Name { get; } = Name;
		public Version Version { get; } = new(Version);
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class BepInIncompatibility(string IncompatibilityGUID) : Attribute
	{
		public string IncompatibilityGUID { get; } = IncompatibilityGUID;
	}

	public sealed class PluginInfo
	{
		public required BepInPlugin Metadata { get; init; }
	}

	public static class Paths
	{
		/// <summary>
		/// The folder that holds each plug-in's &lt;GUID&gt;.cfg.
		/// </summary>
		public static string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config");
	}
}

namespace BepInEx.Unity.IL2CPP
{
	public abstract class BasePlugin
	{
		public ManualLogSource Log { get; }
		public ConfigFile Config { get; }

		protected BasePlugin()
		{
			var metadata = GetType().GetCustomAttribute<BepInPlugin>()!;
			Log = new ManualLogSource(metadata.Name);
			Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
		}

		public abstract void Load();

		public T AddComponent<T>() where T : Component => IL2CPPChainloader.Instance.ManagerObject.AddComponent<T>();
	}

	public sealed class IL2CPPChainloader
	{
		public static IL2CPPChainloader Instance { get; } = new();
		public Dictionary<string, PluginInfo> Plugins { get; } = new();
		/// <summary>
		/// The loader's own object, which holds the components that plug-ins add.
		/// </summary>
		public GameObject ManagerObject { get; } = new("BepInEx_Manager");

		/// <summary>
		/// Loads each plug-in of the assembly unless one it is incompatible with is already loaded.
		/// </summary>
		public void LoadPlugins(Assembly assembly)
		{
			foreach (var type in assembly.GetTypes().Where(type => type.IsSubclassOf(typeof(BasePlugin)) && !type.IsAbstract)) {
				if (type.GetCustomAttribute<BepInPlugin>() is not { } metadata) continue;
				if (type.GetCustomAttributes<BepInIncompatibility>().Any(other => Plugins.ContainsKey(other.IncompatibilityGUID))) continue;
				Plugins[metadata.GUID] = new PluginInfo { Metadata = metadata };
				var plugin = (BasePlugin)Activator.CreateInstance(type)!;
				plugin.Load();
			}
		}
	}
}

namespace BepInEx.Configuration
{
	public sealed class ConfigEntry<T>(T value)
	{
		public T Value { get; set; } = value;
	}

	/// <summary>
	/// Reads a loader-style config file: [Section] lines and Key = value lines.
	/// </summary>
	public sealed class ConfigFile
	{
		private readonly Dictionary<(string Section, string Key), string> values = new();

		public ConfigFile(string path)
		{
			if (!File.Exists(path)) return;
			var section = "";
			foreach (var line in File.ReadAllLines(path).Select(line => line.Trim())) {
				if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1].Trim();
				else if (!line.StartsWith('#') && line.IndexOf('=') is var split and > 0)
					values[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
			}
		}

		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
			new(values.TryGetValue((section, key), out var text)
				? (T)Convert.ChangeType(text, typeof(T), System.Globalization.CultureInfo.InvariantCulture)
				: defaultValue);
	}
}

namespace BepInEx.Logging
{
	/// <summary>
	/// Writes one line per call, with its level and source, to the console and to Lines.
	/// </summary>
	public sealed class ManualLogSource(string sourceName)
	{
		public static readonly List<string> Lines = new();

		public string SourceName { get; } = sourceName;

		private void Write(string level, object data)
		{
			var line = $"[{level,-7}:{SourceName}] {data}";
			lock (Lines) Lines.Add(line);
			Console.WriteLine(line);
		}

		public void LogInfo(object data) => Write("Info", data);
		public void LogInfo(BepInExInfoLogInterpolatedStringHandler data) => Write("Info", data.ToString());
		public void LogWarning(object data) => Write("Warning", data);
		public void LogError(object data) => Write("Error", data);
	}
}

namespace BepInEx.Core.Logging.Interpolation
{
	[InterpolatedStringHandler]
	public ref struct BepInExInfoLogInterpolatedStringHandler(int literalLength, int formattedCount)
	{
		private DefaultInterpolatedStringHandler text = new(literalLength, formattedCount);

		public void AppendLiteral(string value) => text.AppendLiteral(value);
		public void AppendFormatted<T>(T value) => text.AppendFormatted(value);
		public void AppendFormatted<T>(T value, string? format) => text.AppendFormatted(value, format);
		public override string ToString() => text.ToStringAndClear();
	}
}
