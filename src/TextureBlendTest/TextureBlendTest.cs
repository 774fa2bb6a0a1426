/*
 * Generates two textures for a vvvv EX9 node and exposes them as an output spread. Slice 0 is
 * filled pixel by pixel on the CPU with one of two stripe-and-grid patterns. Slice 1 is a render
 * target: two temporary textures get those same patterns, and the fixed-function pipeline draws a
 * full-screen quad into slice 1 that shows one of them, optionally blended with the other by a
 * constant factor. Evaluate decides whether textures must be rebuilt or only redrawn. The base
 * class then calls CreateTexture and UpdateTexture. UpdateTexture stores the slice in
 * FCurrentSlice so the pixel callbacks can read the matching wave count.
 */
#region usings
using System;
using System.ComponentModel.Composition;

using SlimDX;
using SlimDX.Direct3D9;
using System.Runtime.InteropServices;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V2.EX9;
using VVVV.Utils.SlimDX;
using VVVV.Core.Logging;
#endregion usings

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "TextureBlendTest",
	            Category = "EX9.Texture",
	            Version = "0.1",
	            Help = "Basic template which creates a texture",
	            Tags = "")]
	#endregion PluginInfo
	public class C0_1EX9_TextureTextureBlendTestNode : DXTextureOutPluginBase, IPluginEvaluate
	{
		#region fields & pins
		/// <summary>
		/// Per-slice multiplier for the sine frequency in every fill callback, looked up through
		/// FCurrentSlice.
		/// </summary>
		[Input("Wave Count", DefaultValue = 1.0)]
		private IDiffSpread<double> FWaveCountIn;

		/// <summary>
		/// Width and Height are read per slice and clamped to at least 1 pixel wherever used, so 0
		/// or negative values still produce a 1-pixel texture.
		/// </summary>
		[Input("Width",DefaultValue=64)]
		private IDiffSpread<int> FWidthIn;
		[Input("Height",DefaultValue=64)]
		private IDiffSpread<int> FHeightIn;
		/// <summary>
		/// The single-value pins below are read at index 0, except Blend, which UpdateTexture reads
		/// at the slice being drawn.
		/// </summary>
		[Input("Enable Blend", IsSingle = true, DefaultValue = 0.0)]
		private IDiffSpread<bool> FBlendEnableIn;
		[Input("Blend", IsSingle = true, DefaultValue = 0.5)]
		private IDiffSpread<double> FBlendIn;
		[Input("TextureU Change", IsSingle = true, DefaultValue = 0.0)]
		private IDiffSpread<float> FTextureUChangeIn;
		[Input("TextureV Change", IsSingle = true, DefaultValue = 0.0)]
		private IDiffSpread<float> FTextureVChangeIn;
		[Input("Switch Textures", IsSingle = true, DefaultValue = 0.0)]
		private IDiffSpread<bool> FSwitchTexturesIn;

		[Import]
		private ILogger FLogger;

		/// <summary>
		/// Set by UpdateTexture before any fill runs, because the fill callbacks only receive pixel
		/// coordinates, not the slice.
		/// </summary>
		int FCurrentSlice;
		#endregion fields & pins

		[ImportingConstructor]
		public C0_1EX9_TextureTextureBlendTestNode(IPluginHost host) : base(host) {}
		
		//called when data for any output pin is requested
		public void Evaluate(int SpreadMax)
		{
			// Two slices are requested each frame: slice 0 is CPU-filled and slice 1 is the
			// blended render.
			SetSliceCount(2);
			// A size change needs new textures, which Reinitialize requests; the other inputs only
			// change content, so Update is enough.
			if (FWidthIn.IsChanged || FHeightIn.IsChanged) {
				Reinitialize();
			}
			if (FWaveCountIn.IsChanged) {
				Update();
			}
			if (
				FBlendIn.IsChanged ||
				FBlendEnableIn.IsChanged ||
				FTextureUChangeIn.IsChanged ||
				FTextureVChangeIn.IsChanged ||
				FSwitchTexturesIn.IsChanged) {
				Update();
			}
		}
		protected override Texture CreateTexture(int Slice, Device device)
		{
			FLogger.Log(LogType.Debug, "Creating new texture at slice: " + Slice);
			Texture tex;
			if (Slice == 0) {
				tex = TextureUtils.CreateTexture(device, Math.Max(FWidthIn[Slice], 1), Math.Max(FHeightIn[Slice], 1));
			} else {
				// Slice 1 must be a render target so UpdateTexture can draw into it; if the device
				// refuses, a plain texture is used so the node still outputs something.
				try {
					tex = new Texture(device, Math.Max(FWidthIn[Slice], 1), Math.Max(FHeightIn[Slice], 1), 1, Usage.RenderTarget, Format.A8R8G8B8, Pool.Default);
						
					}
				catch (Exception e) {
					FLogger.Log(LogType.Error, e.Message);
					tex = TextureUtils.CreateTexture(device, Math.Max(FWidthIn[Slice], 1), Math.Max(FHeightIn[Slice], 1));
				}
			}
			return tex;
		}

		protected override unsafe void UpdateTexture(int Slice, Texture texture)
		{
			FCurrentSlice = Slice;
			if (Slice == 0) {
				// Switch Textures picks which of the two patterns slice 0 shows.
				if (FSwitchTexturesIn[0]) {
					TextureUtils.Fill32BitTexInPlace(texture, this.FillTexure2);

				} else {
					TextureUtils.Fill32BitTexInPlace(texture, this.FillTexure1);
				}
			} else {
				try {
					Device device = texture.Device;
					
					// Both source patterns are rebuilt on every update at the slice size and
					// disposed in the finally block below, so no texture survives between calls.
					Texture blue = TextureUtils.CreateTexture(texture.Device, Math.Max(FWidthIn[Slice], 1), Math.Max(FHeightIn[Slice], 1));
					TextureUtils.Fill32BitTexInPlace(blue, this.FillTexure1);

					Texture red = TextureUtils.CreateTexture(texture.Device, Math.Max(FWidthIn[Slice], 1), Math.Max(FHeightIn[Slice], 1));
					TextureUtils.Fill32BitTexInPlace(red, this.FillTexure2);
					
					

					// The current render target is saved so the device can be handed back
					// unchanged after drawing.
					Surface oldTarget = device.GetRenderTarget(0);
					Surface target = texture.GetSurfaceLevel(0);
					VertexBuffer vb = null;
					device.BeginScene();
					try {

					device.SetRenderTarget(0, target);
					// Clears to opaque dark grey; SlimDX Color4 takes alpha first, so this is
					// alpha 1 and RGB 0.1.
					device.ColorFill(target, new SlimDX.Color4(1.0f, 0.1f, 0.1f, 0.1f));

					// Camera at z = -2 looking at the origin with a 2 x 2 orthographic view, so
					// the quad spanning -1..1 at z = 0 fills the target exactly.
					device.SetTransform(TransformState.View, Matrix.LookAtLH(new Vector3(0, 0, -2), new Vector3(0, 0, 0), new Vector3(0, 1, 0)));
               device.SetTransform(TransformState.Projection, Matrix.OrthoLH(2,2,1,1000f));
               device.SetTransform(TransformState.World, Matrix.Identity);
               device.SetTransform(TransformState.Texture0, Matrix.Identity);
					device.SetTransform(TransformState.Texture1, Matrix.Identity);

					device.SetRenderState(RenderState.Lighting, false);
					device.SetRenderState(RenderState.CullMode, Cull.None);
					device.SetRenderState(RenderState.ZEnable, false);

					// Wrap addressing makes the U/V offsets from the vertex buffer scroll the
					// pattern instead of clamping its edge pixels.
					device.SetSamplerState(0, SamplerState.AddressU, TextureAddress.Wrap);
					device.SetSamplerState(0, SamplerState.AddressV, TextureAddress.Wrap);
					device.SetSamplerState(0, SamplerState.AddressW, TextureAddress.Wrap);

					device.SetTextureStageState(0, TextureStage.TexCoordIndex, 0);
					device.SetTextureStageState(0, TextureStage.TextureTransformFlags, TextureTransform.Count3);
					device.SetTextureStageState(0, TextureStage.ColorArg1, (int)TextureArgument.Texture);
					// Stage 0 passes the texture colour and alpha through unchanged.
					device.SetTextureStageState(0, TextureStage.ColorOperation, TextureOperation.SelectArg1);
					device.SetTextureStageState(0, TextureStage.AlphaArg1, (int)TextureArgument.Texture);
					device.SetTextureStageState(0, TextureStage.AlphaOperation, TextureOperation.SelectArg1);
					device.SetTexture(0, FSwitchTexturesIn[0] ? red : blue);


					if (FBlendEnableIn[0]) {
						// Blend is clamped to 0..1 and scaled to a byte, then copied into all four
						// bytes of the texture factor. Example: 0.5 gives 127, so the factor is
						// 0x7F7F7F7F.
						int predivVal = (int)(Math.Max(0F, Math.Min(FBlendIn[Slice], 1F)) * 255);
						int factorVal = predivVal << 24 | predivVal << 16 | predivVal << 8 | predivVal;
						device.SetRenderState(RenderState.TextureFactor, factorVal);

                  device.SetTextureStageState(1, TextureStage.TextureTransformFlags, TextureTransform.Disable);
                  device.SetSamplerState(1, SamplerState.AddressU, TextureAddress.Wrap);
                  device.SetSamplerState(1, SamplerState.AddressV, TextureAddress.Wrap);
                  device.SetSamplerState(1, SamplerState.AddressW, TextureAddress.Wrap);
                  device.SetTextureStageState(1, TextureStage.ColorArg1, (int)TextureArgument.Texture);
                  device.SetTextureStageState(1, TextureStage.ColorArg2, (int)TextureArgument.Current);
                  // BlendFactorAlpha gives stage1 texture times factor alpha plus stage 0 result
                  // times (1 - factor alpha), so Blend 0 shows only the stage 0 texture and Blend
                  // 1 only the other one.
                  device.SetTextureStageState(1, TextureStage.ColorOperation, TextureOperation.BlendFactorAlpha);
                  device.SetTextureStageState(1, TextureStage.AlphaArg1, (int)TextureArgument.Texture);
                  device.SetTextureStageState(1, TextureStage.AlphaArg2, (int)TextureArgument.Current);
                  device.SetTextureStageState(1, TextureStage.AlphaOperation, TextureOperation.BlendFactorAlpha);

                  // The stage 1 texture is always the opposite of the stage 0 texture, so
                  // switching swaps which pattern is the base.
                  device.SetTexture(1, FSwitchTexturesIn[0] ? blue : red);
					}


					vb = this.CreateQuadTexturedVertexBuffer(device);
					device.SetStreamSource(0, vb, 0, Marshal.SizeOf(typeof(TexturedVertex)));
					if (FBlendEnableIn[0]) {
						device.SetStreamSource(1, vb, 0, Marshal.SizeOf(typeof(TexturedVertex)));
					}
					// Two triangles in strip order cover the four quad vertices.
					device.DrawPrimitives(PrimitiveType.TriangleStrip, 0, 2);

					// Reads the buffer back as floats for the debug log; the empty catch ends the
					// loop quietly if a read fails.
					var datastream = vb.Lock(0, 0, LockFlags.ReadOnly);
					string datastring = "datastream: ";
					try {
						while (datastream.Position < datastream.Length) {
							datastring += " | " + datastream.Read<float>();
						}
					}
					catch {
					}
					FLogger.Log(LogType.Debug, datastring);
					vb.Unlock();


					// Blending uses texture stage 1, so the device capability is logged to explain
					// a failed draw.
					if (device.Capabilities.MaxSimultaneousTextures <= 1) {
						FLogger.Log(LogType.Debug, "DRAWING will fail");
					} else {
						FLogger.Log(LogType.Debug, "DRAWING (up to " + device.Capabilities.MaxSimultaneousTextures + " simultaneous textures) 4 x vertex size = " + Marshal.SizeOf(typeof(TexturedVertex)) +
						           " format:" + vb.Description.Format.ToString() +
						           " fvf:" + vb.Description.FVF.ToString() +
						           " pool:" + vb.Description.Pool.ToString() +
						           " size:" + vb.Description.SizeInBytes.ToString() +
						           " usage:" + vb.Description.Usage.ToString());
					}
					}
					finally {
						device.EndScene();
						// Stage 1 blending is switched off again so later drawing on the shared
						// device is not blended.
						device.SetTextureStageState(1, TextureStage.ColorOperation, TextureOperation.Disable);
						device.SetRenderTarget(0, oldTarget);
						// The saved surface is disposed only after it has been restored as the
						// render target.
						oldTarget.Dispose();
						target.Dispose();
						if (vb != null) {
							vb.Dispose();
						}
						blue.Dispose();
						red.Dispose();
					}
				}
				catch (Exception e) {
					// Any failure in the render path is logged and swallowed, so slice 1 keeps
					// whatever content it had.
					FLogger.Log(LogType.Error, "TEST PROBLEM: " + e.Message);
				}
			}

		}

		/// <summary>
		/// Pixel callback for Fill32BitTexInPlace: grey of equal ARGB bytes following sin(u * v *
		/// wave * 10), mapped from -1..1 to 0..255. Example: u = v = 0.5, wave 1 gives sin(2.5) =
		/// 0.598, so about 203.
		/// </summary>
		unsafe void FillTexure(uint* data, int row, int col, int width, int height)
		{
			double mapRow = ((double)row) / height;
			double mapCol = ((double)col) / width;
			byte alpha = (byte)(255 * ((Math.Sin(mapRow * mapCol * FWaveCountIn[FCurrentSlice] * 10) + 1) / 2));

			uint val = UInt32Utils.fromARGB(alpha, alpha, alpha, alpha);
			TextureUtils.SetPtrVal2D(data, val, row, col, width);
		}
		/// <summary>
		/// Same wave as FillTexure, written only into alpha and blue.
		/// </summary>
		unsafe void FillTexureBlue(uint* data, int row, int col, int width, int height)
		{
			double mapRow = ((double)row) / height;
			double mapCol = ((double)col) / width;
			byte alpha = (byte)(255 * ((Math.Sin(mapRow * mapCol * FWaveCountIn[FCurrentSlice] * 10) + 1) / 2));

			uint val = UInt32Utils.fromARGB(alpha, 0, 0, alpha);
			TextureUtils.SetPtrVal2D(data, val, row, col, width);
		}
		/// <summary>
		/// Uses a vertically flipped row and twice the frequency; red follows the wave and green is
		/// its inverse.
		/// </summary>
		unsafe void FillTexureRed(uint* data, int row, int col, int width, int height)
		{
			double mapRow = 1 - ((double)row) / height;
			double mapCol = ((double)col) / width;
			byte alpha = (byte)(255 * ((Math.Sin(mapRow * mapCol * FWaveCountIn[FCurrentSlice] * 20) + 1) / 2));

			uint val = UInt32Utils.fromARGB(alpha, alpha, (byte)(255 - alpha), 0);
			TextureUtils.SetPtrVal2D(data, val, row, col, width);
		}

		unsafe void FillTexure1(uint* data, int row, int col, int width, int height)
		{
			double mapRow = ((double)row) / height;
			int numCycles = 1;
			// Horizontal stripes: the sine depends only on the row fraction, 20 radians per unit
			// wave count over the height.
			byte alpha = (byte)(255 * ((Math.Sin(mapRow * numCycles * FWaveCountIn[FCurrentSlice] * 20) + 1) / 2));
			
			byte col1 = alpha;
			
			// Blue rises from 0 at the top to about 255 at the bottom, and red and green are the
			// wave minus that ramp.
			uint val = UInt32Utils.fromARGB(col1, (byte)(alpha - mapRow * 255), (byte)(alpha - mapRow * 255), (byte)(mapRow * 255));

			// Divides the texture into a 40 x 40 cell grid. For a 64-pixel height, rows 0-1 give
			// cell 0 and rows 16-17 give cell 10, so grid lines are about two pixels thick.
			int fRow = (int)(row / ((double)height) * 40);
			int fCol = (int)(col / ((double)width) * 40);

			switch (fRow) {
				case 0:
				case 10:
				case 20:
				case 30:
				// Every tenth cell row or column becomes a white line whose alpha falls along the
				// diagonal. Example: cell (20, 20) gives 255 - (127.5 + 127.5) / 2 = 127.5, stored
				// as 127.
				case 40: col1 = (byte)(255 - ((fRow / 40.0 * 255) + (fCol / 40.0 * 255)) / 2); val = UInt32Utils.fromARGB(col1, 255, 255, 255); break;
				default: switch (fCol) {
						case 0:
						case 10:
						case 20:
						case 30:
						case 40: col1 = (byte)(255 - ((fRow / 40.0 * 255) + (fCol / 40.0 * 255)) / 2); val = UInt32Utils.fromARGB(col1, 255, 255, 255); break;
					}
					break;
			}

			TextureUtils.SetPtrVal2D(data, val, row, col, width);
		}
		
		/// <summary>
		/// Vertical-stripe counterpart of FillTexure1: the wave follows the column, with green
		/// rising across the width and blue 0.
		/// </summary>
		unsafe void FillTexure2(uint* data, int row, int col, int width, int height)
		{
			double mapCol = ((double)col) / width;
			int numCycles = 1;
			byte alpha = (byte)(255 * ((Math.Sin(mapCol * numCycles * FWaveCountIn[FCurrentSlice] * 20) + 1) / 2));

			byte col1 = alpha;

			uint val = UInt32Utils.fromARGB(col1, (byte)(alpha - mapCol * 255), (byte)(mapCol * 255), 0);

			int fRow = (int)(row / ((double)height) * 40);
			int fCol = (int)(col / ((double)width) * 40);

			// Same white grid overlay as FillTexure1.
			switch (fRow) {
				case 0:
				case 10:
				case 20:
				case 30:
				case 40: col1 = (byte)(255 - ((fRow / 40.0 * 255) + (fCol / 40.0 * 255)) / 2); val = UInt32Utils.fromARGB(col1, 255, 255, 255); break;
				default: switch (fCol) {
						case 0:
						case 10:
						case 20:
						case 30:
						case 40: col1 = (byte)(255 - ((fRow / 40.0 * 255) + (fCol / 40.0 * 255)) / 2); val = UInt32Utils.fromARGB(col1, 255, 255, 255); break;
					}
					break;
			}
			
			TextureUtils.SetPtrVal2D(data, val, row, col, width);
		}
		
		/// <summary>
		/// Builds a four-vertex quad covering -1..1 in X and Y with UVs 0..1, shifted by the U/V
		/// change pins.
		/// </summary>
		VertexBuffer CreateQuadTexturedVertexBuffer(Device device) {
			float MySize = 1.0f;
			float MyZpos = 0f;
			float deltaU = FTextureUChangeIn[0];
			float deltaV = FTextureVChangeIn[0];
			TexturedVertex[] vertexArray = new TexturedVertex[4];
			// Vertex order is top-left, bottom-left, top-right, bottom-right, which forms two
			// triangles when drawn as a strip.
			vertexArray[0].Position.X = -MySize;
			vertexArray[0].Position.Y =  MySize;
			vertexArray[0].Position.Z = MyZpos;
			vertexArray[0].TextureCoordinate.X = deltaU;
			vertexArray[0].TextureCoordinate.Y = deltaV;

			vertexArray[1].Position.X = - MySize;
			vertexArray[1].Position.Y = - MySize;
			vertexArray[1].Position.Z = MyZpos;
			vertexArray[1].TextureCoordinate.X = deltaU;
			vertexArray[1].TextureCoordinate.Y = 1.0f + deltaV;

			vertexArray[2].Position.X = MySize;
			vertexArray[2].Position.Y = MySize;
			vertexArray[2].Position.Z = MyZpos;
			vertexArray[2].TextureCoordinate.X = 1.0f + deltaU;
			vertexArray[2].TextureCoordinate.Y = deltaV;
			
			vertexArray[3].Position.X = MySize;
			vertexArray[3].Position.Y = - MySize;
			vertexArray[3].Position.Z = MyZpos;
			vertexArray[3].TextureCoordinate.X = 1.0f + deltaU;
			vertexArray[3].TextureCoordinate.Y = 1.0f + deltaV;

			// Byte size of all four vertices; it sets both the buffer size and how many bytes
			// FillVertexBuffer copies.
			int tvsize = vertexArray.GetLength(0) * Marshal.SizeOf(typeof(TexturedVertex));
			
			FLogger.Log(LogType.Debug, "tvsize = " + tvsize);

			// Created in the default pool on every redraw; the caller disposes it.
			VertexBuffer vertexBuffer = new VertexBuffer(device, tvsize, Usage.WriteOnly | Usage.Dynamic, TexturedVertex.Format, Pool.Default);

			FillVertexBuffer(vertexBuffer, vertexArray, tvsize);
			return vertexBuffer;
		}

		/// <summary>
		/// Copies the raw bytes of a struct array into a locked vertex buffer.
		/// </summary>
		void FillVertexBuffer<T>(VertexBuffer vertexBuffer, T[] vertexArray, int vertexarraySizeInBytes) {
			var vertexStream = vertexBuffer.Lock(0, vertexarraySizeInBytes, LockFlags.None);
			// Pinning keeps the array at a fixed address while it is read through a raw pointer.
			GCHandle pin = GCHandle.Alloc(vertexArray, GCHandleType.Pinned);
			IntPtr ptr = Marshal.UnsafeAddrOfPinnedArrayElement(vertexArray, 0);
			for (int i = 0; i < vertexarraySizeInBytes; i++) {
				try {
					// Copied one byte at a time; a failed byte is skipped without stopping the
					// copy.
					vertexStream.WriteByte(Marshal.ReadByte(ptr, i));
				}
				catch {
				}
			}
			// The pin is released before unlock, and both run once the copy loop ends.
			pin.Free();
			vertexBuffer.Unlock();
		}
	}
}
