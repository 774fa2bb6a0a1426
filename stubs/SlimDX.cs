// Stand-in for SlimDX and its Direct3D9 device (not served by any registry; Direct3D9 needs Windows).
// Only the members that the node, the vvvv stand-in and the example call. Textures and vertex buffers
// hold their data in memory, so Dispose has nothing to release; the renderer is not rebuilt: DrawPrimitives
// draws nothing, and the back buffer, render target 0 until one is set, is never shown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace SlimDX
{
	public struct Vector2
	{
		public float X, Y;
	}

	public struct Vector3
	{
		public float X, Y, Z;

		public Vector3(float x, float y, float z)
		{
			X = x; Y = y; Z = z;
		}
	}

	public struct Color4
	{
		public float Alpha, Red, Green, Blue;

		public Color4(float alpha, float red, float green, float blue)
		{
			Alpha = alpha; Red = red; Green = green; Blue = blue;
		}

		public uint ToArgb()
		{
			return (uint)(Alpha * 255) << 24 | (uint)(Red * 255) << 16 | (uint)(Green * 255) << 8 | (uint)(Blue * 255);
		}
	}

	public struct Matrix
	{
		public System.Numerics.Matrix4x4 Value;

		public static Matrix Identity { get { return new Matrix { Value = System.Numerics.Matrix4x4.Identity }; } }

		public static Matrix LookAtLH(Vector3 eye, Vector3 target, Vector3 up)
		{
			return new Matrix { Value = System.Numerics.Matrix4x4.CreateLookAtLeftHanded(ToNumerics(eye), ToNumerics(target), ToNumerics(up)) };
		}

		public static Matrix OrthoLH(float width, float height, float znear, float zfar)
		{
			return new Matrix { Value = System.Numerics.Matrix4x4.CreateOrthographicLeftHanded(width, height, znear, zfar) };
		}

		static System.Numerics.Vector3 ToNumerics(Vector3 v)
		{
			return new System.Numerics.Vector3(v.X, v.Y, v.Z);
		}
	}

	public class DataStream : MemoryStream
	{
		public DataStream(byte[] buffer, int offset, int count, bool writable) : base(buffer, offset, count, writable) {}

		public T Read<T>() where T : struct
		{
			var bytes = new byte[Marshal.SizeOf<T>()];
			if (Read(bytes, 0, bytes.Length) < bytes.Length) {
				throw new EndOfStreamException();
			}
			return MemoryMarshal.Read<T>(bytes);
		}
	}
}

namespace SlimDX.Direct3D9
{
	[Flags] public enum Usage { RenderTarget = 0x1, WriteOnly = 0x8, Dynamic = 0x200 }
	public enum Format { A8R8G8B8 = 21 }
	public enum Pool { Default }
	public enum LockFlags { None, ReadOnly = 0x10 }
	public enum PrimitiveType { TriangleStrip = 5 }
	public enum TransformState { View = 2, Projection = 3, World = 256, Texture0 = 16, Texture1 = 17 }
	public enum RenderState { ZEnable = 7, CullMode = 22, TextureFactor = 60, Lighting = 137 }
	public enum Cull { None = 1 }
	public enum SamplerState { AddressU = 1, AddressV = 2, AddressW = 3 }
	public enum TextureAddress { Wrap = 1 }
	public enum TextureStage { ColorOperation = 1, ColorArg1 = 2, ColorArg2 = 3, AlphaOperation = 4, AlphaArg1 = 5, AlphaArg2 = 6, TexCoordIndex = 11, TextureTransformFlags = 24 }
	public enum TextureTransform { Disable = 0, Count3 = 3 }
	public enum TextureArgument { Current = 1, Texture = 2 }
	public enum TextureOperation { Disable = 1, SelectArg1 = 2, BlendFactorAlpha = 14 }
	[Flags] public enum VertexFormat { Position = 0x2, Texture1 = 0x100 }
	public enum ImageFileFormat { Bmp }

	public class Capabilities
	{
		/// <summary>
		/// Fixed at 8 in this stub; Direct3D9 reports the count that the device's driver supports.
		/// </summary>
		public int MaxSimultaneousTextures { get { return 8; } }
	}

	public class Device
	{
		readonly Dictionary<RenderState, int> FRenderStates = new Dictionary<RenderState, int>();
		readonly Dictionary<int, Surface> FRenderTargets = new Dictionary<int, Surface> { [0] = new Surface(1, 1) };

		public Capabilities Capabilities { get; } = new Capabilities();

		/// <summary>
		/// A state never set gives 0 in this stub, unlike Direct3D9, whose states start at their
		/// defaults, such as a texture factor of 0xFFFFFFFF and culling of counter-clockwise faces.
		/// </summary>
		public int GetRenderState(RenderState state)
		{
			return FRenderStates.GetValueOrDefault(state);
		}

		public void SetRenderState(RenderState state, int value)
		{
			FRenderStates[state] = value;
		}

		public void SetRenderState(RenderState state, bool value)
		{
			SetRenderState(state, value ? 1 : 0);
		}

		public void SetRenderState(RenderState state, Cull value)
		{
			SetRenderState(state, (int)value);
		}

		public Surface GetRenderTarget(int index)
		{
			return FRenderTargets.GetValueOrDefault(index);
		}

		public void SetRenderTarget(int index, Surface target)
		{
			FRenderTargets[index] = target;
		}

		public void ColorFill(Surface surface, Color4 color)
		{
			Array.Fill(surface.Pixels, color.ToArgb());
		}

		public void BeginScene() {}
		public void EndScene() {}
		/// <summary>
		/// These calls ignore their arguments in this stub, whereas Direct3D9 keeps transforms,
		/// sampler, stage and texture settings as device state that later draws use.
		/// </summary>
		public void SetTransform(TransformState state, Matrix value) {}
		public void SetSamplerState(int sampler, SamplerState type, TextureAddress value) {}
		public void SetTextureStageState(int stage, TextureStage type, int value) {}
		public void SetTextureStageState(int stage, TextureStage type, TextureTransform value) {}
		public void SetTextureStageState(int stage, TextureStage type, TextureOperation value) {}
		public void SetTexture(int sampler, Texture texture) {}
		public void SetStreamSource(int stream, VertexBuffer buffer, int offset, int stride) {}
		public void DrawPrimitives(PrimitiveType type, int startVertex, int primitiveCount) {}
	}

	public class Surface
	{
		public int Width { get; }
		public int Height { get; }
		public uint[] Pixels { get; }

		public Surface(int width, int height)
		{
			Width = width; Height = height; Pixels = new uint[width * height];
		}

		public void Dispose() {}
	}

	public class Texture
	{
		readonly Surface FSurface;

		public Device Device { get; }

		/// <summary>
		/// Levels, usage, format and pool are ignored here: each texture is one level of 32-bit
		/// pixels, and GetSurfaceLevel returns it for any index, whereas Direct3D9 gives a separate
		/// surface per mip level.
		/// </summary>
		public Texture(Device device, int width, int height, int levels, Usage usage, Format format, Pool pool)
		{
			Device = device;
			FSurface = new Surface(width, height);
		}

		public Surface GetSurfaceLevel(int level)
		{
			return FSurface;
		}

		public void Dispose() {}

		public static void ToFile(Texture texture, string fileName, ImageFileFormat format)
		{
			var surface = texture.FSurface;
			int size = surface.Pixels.Length * 4;
			using (var writer = new BinaryWriter(File.Create(fileName))) {
				writer.Write((ushort)0x4D42); writer.Write(54 + size); writer.Write(0); writer.Write(54);
				writer.Write(40); writer.Write(surface.Width); writer.Write(-surface.Height);
				writer.Write((ushort)1); writer.Write((ushort)32); writer.Write(0); writer.Write(size);
				writer.Write(0L); writer.Write(0L);
				foreach (uint pixel in surface.Pixels) {
					writer.Write(pixel);
				}
			}
		}
	}

	public struct VertexBufferDescription
	{
		public Format Format;
		public VertexFormat FVF;
		public Pool Pool;
		public int SizeInBytes;
		public Usage Usage;
	}

	public class VertexBuffer
	{
		readonly byte[] FData;

		public VertexBufferDescription Description { get; }

		public VertexBuffer(Device device, int sizeInBytes, Usage usage, VertexFormat format, Pool pool)
		{
			FData = new byte[sizeInBytes];
			Description = new VertexBufferDescription { FVF = format, Pool = pool, SizeInBytes = sizeInBytes, Usage = usage };
		}

		public DataStream Lock(int offset, int size, LockFlags flags)
		{
			return new DataStream(FData, offset, size == 0 ? FData.Length - offset : size, flags != LockFlags.ReadOnly);
		}

		public void Unlock() {}
		public void Dispose() {}
	}
}
