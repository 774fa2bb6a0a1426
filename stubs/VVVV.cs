// Stand-in for vvvv's plug-in interfaces and utils (vvvv, the host, is not served by any registry).
// Only the members that the node and the host stand-in (PluginHost.cs) call.
using System;
using System.ComponentModel.Composition;
using SlimDX;
using SlimDX.Direct3D9;

namespace VVVV.PluginInterfaces.V1
{
	public interface IPluginHost {}

	public interface IPluginEvaluate
	{
		void Evaluate(int SpreadMax);
	}
}

namespace VVVV.PluginInterfaces.V2
{
	[MetadataAttribute]
	[AttributeUsage(AttributeTargets.Class)]
	public class PluginInfoAttribute : ExportAttribute
	{
		public PluginInfoAttribute() : base(typeof(V1.IPluginEvaluate)) {}

		public string Name { get; set; }
		public string Category { get; set; }
		public string Version { get; set; }
		public string Help { get; set; }
		public string Tags { get; set; }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public class InputAttribute : Attribute
	{
		public InputAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
		public double DefaultValue { get; set; }
		public bool IsSingle { get; set; }
	}

	public interface IDiffSpread<T>
	{
		T this[int slice] { get; }
		bool IsChanged { get; }
	}
}

namespace VVVV.PluginInterfaces.V2.EX9
{
	public abstract class DXTextureOutPluginBase
	{
		int FSliceCount;
		bool FReinitialize, FUpdate;

		public Texture[] Textures { get; private set; } = new Texture[0];

		protected DXTextureOutPluginBase(V1.IPluginHost host) {}

		protected void SetSliceCount(int count)
		{
			FSliceCount = count;
		}

		protected void Reinitialize()
		{
			FReinitialize = true;
		}

		protected void Update()
		{
			FUpdate = true;
		}

		protected abstract Texture CreateTexture(int Slice, Device device);
		protected abstract void UpdateTexture(int Slice, Texture texture);

		public void UpdateResource(Device device)
		{
			bool create = FReinitialize || Textures.Length != FSliceCount;
			if (create) {
				Textures = new Texture[FSliceCount];
			}
			for (int slice = 0; slice < FSliceCount; slice++) {
				if (create) {
					Textures[slice] = CreateTexture(slice, device);
				}
				if (create || FUpdate) {
					UpdateTexture(slice, Textures[slice]);
				}
			}
			FReinitialize = FUpdate = false;
		}
	}
}

namespace VVVV.Core.Logging
{
	/// <summary>
	/// LogType here has only Debug and Error; vvvv's own enum also has Message and Warning.
	/// </summary>
	public enum LogType { Debug, Error }

	public interface ILogger
	{
		void Log(LogType type, string message);
	}
}

namespace VVVV.Utils.SlimDX
{
	public unsafe delegate void TextureFillFunction(uint* data, int row, int col, int width, int height);

	public static class TextureUtils
	{
		public static Texture CreateTexture(Device device, int width, int height)
		{
			return new Texture(device, width, height, 1, 0, Format.A8R8G8B8, Pool.Default);
		}

		public static unsafe void Fill32BitTexInPlace(Texture texture, TextureFillFunction fill)
		{
			var surface = texture.GetSurfaceLevel(0);
			fixed (uint* data = surface.Pixels) {
				for (int row = 0; row < surface.Height; row++) {
					for (int col = 0; col < surface.Width; col++) {
						fill(data, row, col, surface.Width, surface.Height);
					}
				}
			}
		}

		public static unsafe void SetPtrVal2D(uint* data, uint value, int row, int col, int width)
		{
			data[row * width + col] = value;
		}
	}

	public static class UInt32Utils
	{
		public static uint fromARGB(byte a, byte r, byte g, byte b)
		{
			return (uint)(a << 24 | r << 16 | g << 8 | b);
		}
	}

	public struct TexturedVertex
	{
		public Vector3 Position;
		public Vector2 TextureCoordinate;

		public const VertexFormat Format = VertexFormat.Position | VertexFormat.Texture1;
	}
}
