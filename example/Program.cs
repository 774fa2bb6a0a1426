// The start: does the host's part for TextureBlendTest. Each argument is one frame's pin settings,
// e.g. "Width=32,16;Enable Blend=1;Blend=0.25"; with none, one frame of defaults.
// After each frame each slice's texture is written to frame<N>-slice<S>.bmp in the current folder.
using System;
using SlimDX.Direct3D9;
using VVVV.Hosting;

const string NodeName = "TextureBlendTest (EX9.Texture 0.1)";
var host = new PluginHost("TextureBlendTest.dll", NodeName);
Console.WriteLine(NodeName + ": " + host.Help);
var frames = args.Length > 0 ? args : new[] { "" };
for (int frame = 1; frame <= frames.Length; frame++) {
	host.Frame(frames[frame - 1]);
	for (int slice = 0; slice < host.Textures.Length; slice++) {
		Texture.ToFile(host.Textures[slice], "frame" + frame + "-slice" + slice + ".bmp", ImageFileFormat.Bmp);
	}
}
