/*
 * Checks decoded planes and RGB output of small clips against reference files, and that a
 * non-stream file is refused.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

public unsafe class Tests
{
	[Theory]
	[InlineData("i", 3)]
	[InlineData("p", 5)]
	public void Plays_each_picture_as_ffmpeg_decodes_it(string clip, int pictures)
	{
		var yuv = File.ReadAllBytes("data/" + clip + ".yuv");
		Assert.True(Module1.open_stream("data/" + clip + ".m1v"));
		int w = (int)Module1.in_w, h = (int)Module1.in_h, size = w * h * 3 / 2, n = 0, worst = 0, sum = 0;
		for (; Module1.next_picture(); n++)
		{
			// Reference pictures are planar 4:2:0 records of size bytes, located by
			// temporal_reference, or by count when it is 0.
			int at = (Module1.temporal_reference > 0 ? (int)Module1.temporal_reference : n) * size;
			for (int i = 0; i < size; i++)
			{
				// Cb and Cr bytes map to the same chroma coordinates; the offset selects the
				// plane.
				int p = i < w * h ? i : (i - w * h) % (w * h / 4), y = i < w * h ? p / w : p / (w / 2), x = i < w * h ? p % w : p % (w / 2);
				int*** f = i < w * h ? Module1.frame_buffer_Y : i < w * h * 5 / 4 ? Module1.frame_buffer_Cb : Module1.frame_buffer_Cr;
				int e = Math.Abs(f[Module1.past_frame][y][x] - yuv[at + i]);
				worst = Math.Max(worst, e);
				sum += e;
			}
		}
		Assert.Equal(pictures, n);
		// Allows at most 2 per sample and a mean error of at most 1/40.
		Assert.InRange(worst, 0, 2);
		Assert.InRange(sum * 40, 0, size * n);
	}

	[Fact]
	public void Refuses_a_text_file() => Assert.False(Module1.open_stream("xunit.runner.json"));

	[Fact]
	public void Shows_the_colours_ffmpeg_converts_to()
	{
		var rgb = File.ReadAllBytes("data/i.rgb");
		Module1.open_stream("data/i.m1v");
		Module1.next_picture();
		var b = new Bitmap(64, 48, PixelFormat.Format24bppRgb);
		Module1.to_rgb(b);
		for (int i = 0; i < rgb.Length; i++)
			Assert.InRange(b.GetPixel(i / 3 % 64, i / 192).ToArgb() >> 16 - i % 3 * 8 & 255, rgb[i] - 4, rgb[i] + 4);
	}
}
