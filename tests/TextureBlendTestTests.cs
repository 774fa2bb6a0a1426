using System.Linq;
using SlimDX.Direct3D9;
using VVVV.Hosting;
using Xunit;

public class TextureBlendTestTests
{
	/// <summary>
	/// Each test gets a fresh host and node, because xUnit creates a new instance of the class for
	/// every fact. Frames within one test run in order against the same node and textures, so a pin
	/// set by one frame stays set for the next. The tests check the log entries, the texture count
	/// and sizes, pixel values, and the device's texture-factor state.
	/// </summary>
	readonly PluginHost FHost = new PluginHost("TextureBlendTest.dll", "TextureBlendTest (EX9.Texture 0.1)");

	/// <summary>
	/// The stub's GetSurfaceLevel returns the texture's one surface, so this is the live pixel
	/// array. A later frame that refills the slice changes what an earlier result shows, which is
	/// why a test comparing two frames copies it with ToArray first.
	/// </summary>
	uint[] Pixels(int slice)
	{
		return FHost.Textures[slice].GetSurfaceLevel(0).Pixels;
	}

	[Fact]
	public void LoadsWithDefaultPinsAndTwoSlices()
	{
		// An empty string sets no pin, and Frame clears Entries first. The log therefore holds
		// only this frame's entries, and since Textures starts empty, every slice is created.
		FHost.Frame("");
		Assert.Equal(new[] { "Debug: Creating new texture at slice: 0", "Debug: Creating new texture at slice: 1" }, FHost.Entries.Take(2));
		Assert.Contains("Debug: datastream:  | -1 | 1 | 0 | 0 | 0 | -1 | -1 | 0 | 0 | 1 | 1 | 1 | 0 | 1 | 0 | 1 | -1 | 0 | 1 | 1", FHost.Entries);
		Assert.Equal(2, FHost.Textures.Length);
		Assert.All(FHost.Textures, texture => Assert.Equal((64, 64), (texture.GetSurfaceLevel(0).Width, texture.GetSurfaceLevel(0).Height)));
	}

	[Fact]
	public void Slice0HoldsFillTexure1OrWhenSwitchedFillTexure2()
	{
		FHost.Frame("");
		// row 0, col 5: on the grid, fCol 3: alpha 255 - (3 / 40.0 * 255) / 2 = 245
		Assert.Equal(0xF5FFFFFFu, Pixels(0)[5]);
		// row 8, col 8: mapRow 0.125, alpha (byte)(255 * (sin(2.5) + 1) / 2) = 203, 203 - 31.875 = 171, 31.875
		Assert.Equal(0xCBABAB1Fu, Pixels(0)[8 * 64 + 8]);
		// Pixels reads the live array, so the same index shows the switched fill without fetching
		// the texture again.
		FHost.Frame("Switch Textures=1");
		Assert.Equal(0xCBAB1F00u, Pixels(0)[8 * 64 + 8]);
	}

	[Fact]
	public void Slice0KeepsItsWaveCountWhenRefilled()
	{
		FHost.Frame("Wave Count=1,4");
		var first = Pixels(0).ToArray();
		// Frame sets only the pins it names, so Wave Count keeps its spread 1,4 and slice 0 must
		// come out identical.
		FHost.Frame("Blend=0.3");
		Assert.Equal(first, Pixels(0));
	}

	[Fact]
	public void SlicesTakeTheirWidthAndAtLeastOnePixel()
	{
		FHost.Frame("Width=0");
		Assert.Equal(1, FHost.Textures[0].GetSurfaceLevel(0).Width);
		FHost.Frame("Width=20,10");
		Assert.Equal(20, FHost.Textures[0].GetSurfaceLevel(0).Width);
		Assert.Equal(10, FHost.Textures[1].GetSurfaceLevel(0).Width);
	}

	[Fact]
	public void Slice1IsClearedAndBlendsByTheClampedFactor()
	{
		// The back buffer is taken before the frame so the test can check that render target 0 is
		// the same surface again after slice 1 was drawn.
		var backBuffer = FHost.Device.GetRenderTarget(0);
		FHost.Frame("Enable Blend=1;TextureU Change=0.25");
		// The stub's DrawPrimitives draws nothing, so slice 1 holds only what ColorFill wrote: one
		// value in every pixel.
		Assert.All(Pixels(1), pixel => Assert.Equal(0xFF191919u, pixel));
		Assert.Same(backBuffer, FHost.Device.GetRenderTarget(0));
		Assert.Equal(0x7F7F7F7F, FHost.Device.GetRenderState(RenderState.TextureFactor));
		// Compared with the defaults, each texture u coordinate is shifted by 0.25, for example 0
		// becomes 0.25 and 1 becomes 1.25.
		Assert.Contains("Debug: datastream:  | -1 | 1 | 0 | 0.25 | 0 | -1 | -1 | 0 | 0.25 | 1 | 1 | 1 | 0 | 1.25 | 0 | 1 | -1 | 0 | 1.25 | 1", FHost.Entries);
		FHost.Frame("Blend=2");
		// Blend 2 is clamped to 1, giving 255, or 0xFF, in each of the four bytes. The unchecked
		// cast is needed because 0xFFFFFFFF exceeds int.MaxValue and GetRenderState returns an
		// int.
		Assert.Equal(unchecked((int)0xFFFFFFFF), FHost.Device.GetRenderState(RenderState.TextureFactor));
	}

	[Fact]
	public void LiveFramesRefillOrRecreateOnlyWhatChanged()
	{
		FHost.Frame("");
		// Changing only Blend refills the slices, which logs the datastream, but creates no
		// texture.
		FHost.Frame("Blend=0.3");
		Assert.DoesNotContain(FHost.Entries, entry => entry.Contains("Creating"));
		Assert.Contains(FHost.Entries, entry => entry.StartsWith("Debug: datastream"));
		FHost.Frame("Width=32");
		Assert.Contains("Debug: Creating new texture at slice: 1", FHost.Entries);
		Assert.Equal(32, FHost.Textures[1].GetSurfaceLevel(0).Width);
		// With no pin changed, the frame logs nothing at all.
		FHost.Frame("");
		Assert.Empty(FHost.Entries);
	}
}
