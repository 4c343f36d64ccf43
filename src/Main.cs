/*
 * Lets the user pick a file, then decodes its pictures into a window paced to the stream's picture
 * rate, converting each to RGB for display. After the last picture, the window stays open until it
 * is closed.
 */
using System.Windows.Forms;
using System.Drawing.Imaging;

internal unsafe partial class Module1
{
	[STAThread]
	static void Main()
	{
		var d = new OpenFileDialog();
		if (!(dialog_OK = d.ShowDialog() == DialogResult.OK)) return;
		if (!open_stream(d.FileName))
		{
			MessageBox.Show(d.FileName + " is not an MPEG-1 video stream.");
			return;
		}
		var f = new Form { ClientSize = new Size((int)in_w, (int)in_h), BackgroundImage = new Bitmap((int)in_w, (int)in_h, PixelFormat.Format24bppRgb) };
		f.Show();
		c_start = clock();
		while (f.Visible && next_picture())
		{
			while (f.Visible && clock() - c_start < picture_counter * period) Application.DoEvents();
			to_rgb((Bitmap)f.BackgroundImage);
			f.Text = picture_counter.ToString();
			f.Invalidate();
		}
		if (f.Visible) Application.Run(f);
	}

	internal static void to_rgb(Bitmap b)
	{
		var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
		for (int y = 0; y < b.Height; y++)
			for (int x = 0; x < b.Width; x++)
			{
				byte* p = (byte*)d.Scan0 + y * d.Stride + x * 3;
				// Converts studio-range YUV with BT.601 coefficients, each chroma sample covering
				// a 2 x 2 block; bytes are stored blue, green, red. Y 235 with neutral chroma
				// gives 255.
				double l = 1.164 * (frame_buffer_Y[past_frame][y][x] - 16), u = frame_buffer_Cb[past_frame][y / 2][x / 2] - 128, v = frame_buffer_Cr[past_frame][y / 2][x / 2] - 128;
				p[0] = (byte)clamp(l + 2.018 * u);
				p[1] = (byte)clamp(l - .813 * v - .391 * u);
				p[2] = (byte)clamp(l + 1.596 * v);
			}
		b.UnlockBits(d);
	}
}
