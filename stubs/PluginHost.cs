// Stand-in for vvvv, the host (not served by any registry): loads a plug-in assembly with MEF, creates a node
// by its PluginInfo name, makes its input pins and runs frames on one stand-in Device. It is the node's logger
// too: it writes each entry as "<LogType>: <message>" and keeps the last frame's entries in Entries.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SlimDX.Direct3D9;
using VVVV.Core.Logging;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V2.EX9;

namespace VVVV.Hosting
{
	public class PluginHost : IPluginHost, ILogger
	{
		readonly IPluginEvaluate FNode;
		readonly DXTextureOutPluginBase FOutput;
		readonly Dictionary<string, Pin> FPins = new Dictionary<string, Pin>();

		public string Help { get; }
		public Device Device { get; } = new Device();
		public List<string> Entries { get; } = new List<string>();
		public Texture[] Textures { get { return FOutput.Textures; } }

		public PluginHost(string assemblyFile, string nodeName)
		{
			var container = new CompositionContainer(new AssemblyCatalog(Path.Combine(AppContext.BaseDirectory, assemblyFile)));
			container.ComposeExportedValue<IPluginHost>(this);
			container.ComposeExportedValue<ILogger>(this);
			var export = container.GetExports<IPluginEvaluate, IDictionary<string, object>>().First(e =>
				string.Format("{0} ({1} {2})", e.Metadata["Name"], e.Metadata["Category"], e.Metadata["Version"]) == nodeName);
			Help = (string)export.Metadata["Help"];
			FNode = export.Value;
			FOutput = (DXTextureOutPluginBase)FNode;
			foreach (var field in FNode.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)) {
				var input = field.GetCustomAttribute<InputAttribute>();
				if (input != null) {
					var pin = (Pin)Activator.CreateInstance(typeof(Spread<>).MakeGenericType(field.FieldType.GetGenericArguments()), input);
					field.SetValue(FNode, pin);
					FPins[input.Name] = pin;
				}
			}
		}

		// pins: "Pin Name=v1,v2;Other Pin=v", a decimal point '.', booleans 0/1
		public void Frame(string pins)
		{
			Entries.Clear();
			foreach (var setting in pins.Split(';', StringSplitOptions.RemoveEmptyEntries)) {
				var pair = setting.Split('=');
				FPins[pair[0]].Set(pair[1].Split(','));
			}
			FNode.Evaluate(FPins.Values.Max(pin => pin.SliceCount));
			FOutput.UpdateResource(Device);
			foreach (var pin in FPins.Values) {
				pin.IsChanged = false;
			}
		}

		public void Log(LogType type, string message)
		{
			string entry = type + ": " + message;
			Console.WriteLine(entry);
			Entries.Add(entry);
		}
	}

	abstract class Pin
	{
		public bool IsChanged { get; set; } = true;
		public abstract int SliceCount { get; }
		public abstract void Set(string[] values);
	}

	class Spread<T> : Pin, IDiffSpread<T>
	{
		readonly bool FIsSingle;
		T[] FValues;

		public Spread(InputAttribute input)
		{
			FIsSingle = input.IsSingle;
			FValues = new[] { Convert(input.DefaultValue) };
		}

		public T this[int slice] { get { return FValues[slice % FValues.Length]; } }

		public override int SliceCount { get { return FValues.Length; } }

		public override void Set(string[] values)
		{
			FValues = values.Take(FIsSingle ? 1 : values.Length).Select(value => Convert(double.Parse(value, CultureInfo.InvariantCulture))).ToArray();
			IsChanged = true;
		}

		static T Convert(double value)
		{
			return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
		}
	}
}
