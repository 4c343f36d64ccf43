using System.Linq;
using System.Runtime.InteropServices;

internal unsafe partial class Module1
{
	/// <summary>
	/// Basis table indexed [u * 8 + x]: C(u) times cos((2x + 1)uπ/16), with C = sqrt(1/8) for u = 0
	/// and 1/2 otherwise, so idct can apply it once per dimension.
	/// </summary>
	static double[] idct_cos = Enumerable.Range(0, 64).Select(i => (i < 8 ? Math.Sqrt(.125) : .5) * Math.Cos((2 * (i & 7) + 1) * (i >> 3) * Math.PI / 16)).ToArray();

	static Module1()
	{
		// Codes are hex tokens whose highest set bit marks the code length; the last argument is
		// the value of the first code, and later codes count up from it.
		MA_tree = tree(null, "3 B A 13 12 23 22 87 86 10B 10A 109 108 107 106 417 416 415 414 413 412 823 822 821 820 81F 81E 81D 81C 81B 81A 819 818 80F 808", 1);
		MT_tree = (node**)calloc(3, (uint)sizeof(node*));
		// Indexed by picture_coding_type; the tree for type 1 yields only 4 and 5, both carrying
		// the intra bit that macroblock tests.
		MT_tree[1] = tree(null, "3 5", 4);
		MT_tree[2] = tree(null, "5 21 23 41 1 1 9 1 3 22", 2);
		CBP_tree = tree(null, "2B 29 4D 1D 97 93 11F 1C 96 92 11E 33 11B 117 113 1B 95 91 11D 31 119 115 111 4F 10F 10D 203 2F 10B 107 207 1A 94 90 11C 4E 10E 10C 202 30 118 114 110 2E 10A 106 206 32 11A 116 112 2D 109 105 205 2C 108 104 204 F 2A 28 4C", 1);
		MV_tree = tree(null, "3 5 9 11 43 85 84 83 20B 20A 209 411 410 40F 40E 40D 40C", 0);
		DCsL_tree = tree(null, "C 4 5 D E 1E 3E 7E FE", 0);
		DCsC_tree = tree(null, "4 5 6 E 1E 3E 7E FE 1FE", 0);
		int r = 0;
		// Each comma group holds one run's codes in order of level from 1, so a leaf's value is
		// run << 8 | level.
		foreach (var s in "7 14 25 86 126 121 40A 101D 1018 1013 1010 201A 2019 2018 2017 401F 401E 401D 401C 401B 401A 4019 4018 4017 4016 4015 4014 4013 4012 4011 4010 8018 8017 8016 8015 8014 8013 8012 8011 8010,B 46 125 40C 101B 2016 2015 801F 801E 801D 801C 801B 801A 8019 10013 10012 10011 10010,15 84 40B 1014 2014,27 124 101C 2013,26 40F 1012,47 409 2012,45 101E 10014,44 1015,87 1011,85 2011,127 2010,123 1001A,122 10019,120 10018,40E 10017,40D 10016,408 10015,101F,101A,1019,1017,1016,201F,201E,201D,201C,201B,1001F,1001E,1001D,1001C,1001B,6 41".Split(','))
			RLC_tree = tree(RLC_tree, s, r++ << 8 | 1);
		zig_zag = (coordinate*)calloc(64, (uint)sizeof(coordinate));
		// Walks the anti-diagonals s = x + y in alternating directions: s = 1 gives (1,0) then
		// (0,1), and s = 2 gives (0,2), (1,1), (2,0).
		for (int s = 0, i = 0; s < 15; s++)
			for (int k = 0; k < 8; k++)
				if (s - k >= 0 && s - k < 8)
					zig_zag[i++] = s % 2 == 0 ? new coordinate { x = k, y = s - k } : new coordinate { x = s - k, y = k };
		intra_quant = rows(8, 8);
		non_intra_quant = rows(8, 8);
		// Room for 64 short coefficients, cleared by block before each use.
		dct_recon = (short*)OperatorNew(128);
	}

	/// <summary>
	/// Adds each code to the tree rooted at n, creating nodes on demand, and returns the root, so
	/// RLC_tree can be extended group by group.
	/// </summary>
	static node* tree(node* n, string s, int v)
	{
		foreach (var t in s.Split(' '))
		{
			int c = Convert.ToInt32(t, 16), b = 17;
			while (c >> b == 0) b--;
			// Adding the bit to &zero selects the one field, which relies on one directly
			// following zero in node.
			for (node** q = &n; ; q = &(*q)->zero + (c >> --b & 1))
			{
				if (*q == null) *q = (node*)calloc(1, (uint)sizeof(node));
				// A token of 1 has no path bits and writes only the root's value, which walk never
				// returns once the root has children, but it still uses up a value.
				if (b == 0) { (*q)->value = v++; break; }
			}
		}
		return n;
	}

	/// <summary>
	/// Reads one bit per level until it reaches a node with no children, and returns that node's
	/// value.
	/// </summary>
	static int walk(node* n)
	{
		while (n->zero != null || n->one != null) n = (&n->zero)[get_bits(1)];
		return n->value;
	}

	/// <summary>
	/// Allocates h row pointers, each to w zeroed ints, indexed [y][x].
	/// </summary>
	static int** rows(uint h, uint w)
	{
		int** p = (int**)OperatorNew(h * (uint)sizeof(int*));
		for (int y = 0; y < h; y++) p[y] = (int*)calloc(w, 4);
		return p;
	}

	/// <summary>
	/// Returns the next n unread bits without consuming them. bit_count is the number of unread
	/// bits at the low end of bit_buffer; whole bytes are appended until n bits are available, and
	/// bytes past end of file read as zero. With 3 unread bits and n = 5, one byte is added,
	/// bit_count becomes 11 and bits 10 down to 6 are returned.
	/// </summary>
	static uint show_bits(int n)
	{
		for (; bit_count < n; bit_count += 8) bit_buffer = bit_buffer << 8 | Math.Max(getc(in_file), 0);
		return (uint)(bit_buffer >> bit_count - n) & (1u << n) - 1;
	}

	static uint get_bits(int n)
	{
		uint v = show_bits(n);
		bit_count -= n;
		return v;
	}

	/// <summary>
	/// Leaves next_start_code holding the prefix and code of the next start code, such as 0x1B3,
	/// with the reader byte-aligned just after it.
	/// </summary>
	static void next_start()
	{
		// Start codes are byte-aligned, so the partly read byte is dropped, and whole bytes still
		// buffered are consumed before the file is read.
		bit_count &= ~7;
		do
		{
			int c = bit_count > 0 ? (int)get_bits(8) : getc(in_file);
			// End of file is reported as the sequence end code, so next_picture stops.
			if (c < 0) { next_start_code = 0x1B7; return; }
			next_start_code = next_start_code << 8 | (uint)c;
		} while (next_start_code >> 8 != 1);
	}

	/// <summary>
	/// Returns false unless the first start code is a sequence header; otherwise reads it and
	/// allocates two frames per component, sized to whole macroblocks. A 64 x 48 picture gets 64 x
	/// 48 luminance and 32 x 24 chroma planes.
	/// </summary>
	internal static bool open_stream(string name)
	{
		bit_count = 0;
		in_file = fopen((sbyte*)Marshal.StringToHGlobalAnsi(name), (sbyte*)Marshal.StringToHGlobalAnsi("rb"));
		next_start();
		if (next_start_code != 0x1B3) return false;
		sequence_header();
		frame_buffer_Y = (int***)OperatorNew(2 * (uint)sizeof(int**));
		frame_buffer_Cb = (int***)OperatorNew(2 * (uint)sizeof(int**));
		frame_buffer_Cr = (int***)OperatorNew(2 * (uint)sizeof(int**));
		for (int i = 0; i < 2; i++)
		{
			frame_buffer_Y[i] = rows(mb_height * 16, mb_width * 16);
			frame_buffer_Cb[i] = rows(mb_height * 8, mb_width * 8);
			frame_buffer_Cr[i] = rows(mb_height * 8, mb_width * 8);
		}
		return true;
	}

	static void sequence_header()
	{
		in_w = get_bits(12);
		in_h = get_bits(12);
		get_bits(4);
		picture_rate = get_bits(4);
		// Milliseconds per picture for picture_rate codes 1 to 8, rounded; code 3 (25 per second)
		// gives 40.
		period = new[] { 0, 42, 42, 40, 33, 33, 20, 17, 17 }[picture_rate];
		// Skips the 30 bits of bit rate, marker, buffer size and constrained flag.
		get_bits(15);
		get_bits(15);
		var default_intra = "8 16 19 22 26 27 29 34 16 16 22 24 27 29 34 37 19 22 26 27 29 34 34 38 22 22 26 27 29 34 37 40 22 26 27 29 32 35 40 48 26 27 29 32 35 40 48 58 26 27 29 34 38 46 56 69 27 29 35 38 46 56 69 83".Split(' ');
		bool load = false;
		// The first 64 entries fill intra_quant and the rest non_intra_quant. Each matrix has its
		// own load flag; loaded values arrive in zig-zag order, and the defaults are the row-major
		// table or a flat 16.
		for (int i = 0; i < 128; i++)
		{
			coordinate z = zig_zag[i & 63];
			if ((i & 63) == 0) load = get_bits(1) == 1;
			(i < 64 ? intra_quant : non_intra_quant)[z.y][z.x] = load ? (int)get_bits(8) : i < 64 ? int.Parse(default_intra[z.y * 8 + z.x]) : 16;
		}
		// Rounds up to whole macroblocks, so a width of 70 gives 5.
		mb_width = (in_w + 15) / 16;
		mb_height = (in_h + 15) / 16;
		next_start();
	}

	internal static bool next_picture()
	{
		while (next_start_code != 0x1B7)
		{
			if (next_start_code == 0x1B3) sequence_header();
			else if (next_start_code == 0x100 && picture()) return true;
			else next_start();
		}
		return false;
	}

	static bool picture()
	{
		// Counted even for pictures that are not decoded, so Main's timing keeps their slot.
		picture_counter++;
		temporal_reference = get_bits(10);
		picture_coding_type = get_bits(3);
		get_bits(16);
		if (picture_coding_type == 2)
		{
			full_pel_forward_vector = get_bits(1) == 1;
			// f_code 3 gives forward_r_size 2 and forward_f 4.
			forward_f = 1 << (forward_r_size = (forward_f_code = (int)get_bits(3)) - 1);
		}
		next_start();
		if (picture_coding_type > 2) return false;
		// Decoding into the other buffer keeps past_frame intact as the reference until the new
		// picture is complete.
		cur_frame = 1 - past_frame;
		while (next_start_code >= 0x101 && next_start_code <= 0x1AF) slice();
		past_frame = cur_frame;
		return true;
	}

	static void slice()
	{
		// The low byte of the slice start code is the 1-based macroblock row.
		slice_vertical_position = next_start_code & 255;
		quantizer_scale = (int)get_bits(5);
		while (get_bits(1) == 1) get_bits(8);
		// Points one address before the row's first macroblock: row 2 with mb_width 4 gives 3, so
		// an increment of 1 lands on address 4.
		previous_macroblock_address = (int)((slice_vertical_position - 1) * mb_width) - 1;
		// -2 makes the slice's first intra macroblock reset the DC predictors.
		past_intra_address = -2;
		recon_right_for_prev = recon_down_for_prev = 0;
		while (show_bits(23) != 0) macroblock();
		next_start();
	}

	static void macroblock()
	{
		int v;
		macroblock_address_increment = 0;
		while ((v = walk(MA_tree)) > 33) if (v > 34) macroblock_address_increment += 33;
		macroblock_address = previous_macroblock_address + (int)(macroblock_address_increment += (uint)v);
		// Addresses the increment passes over are skipped macroblocks. With type 0 they copy the
		// past frame at zero motion and code no blocks; only the last address reads a type.
		for (int a = previous_macroblock_address; a++ < macroblock_address; )
		{
			macro_x = (int)(a % mb_width);
			macro_y = (int)(a / mb_width);
			macroblock_type = a < macroblock_address ? 0 : (uint)walk(MT_tree[picture_coding_type]);
			// Type bits: 1 new quantizer_scale, 2 coded block pattern, 4 intra, 8 forward motion.
			macroblock_quant = (macroblock_type & 1) != 0;
			macroblock_pattern = (macroblock_type & 2) != 0;
			macroblock_intra = (macroblock_type & 4) != 0;
			macroblock_motion_forward = (macroblock_type & 8) != 0;
			if (macroblock_quant) quantizer_scale = (int)get_bits(5);
			// Without forward motion, including skipped and intra macroblocks, the vector and its
			// predictors return to 0.
			if (macroblock_motion_forward)
			{
				recon_right_for = motion_vector(ref recon_right_for_prev);
				recon_down_for = motion_vector(ref recon_down_for_prev);
			}
			else recon_right_for = recon_down_for = recon_right_for_prev = recon_down_for_prev = 0;
			if (!macroblock_intra) predict();
			else
			{
				// Predictors reset to 1024 unless the previous address was also intra: intra at 5
				// then 6 keeps them, 5 then 7 resets them.
				if (a - past_intra_address > 1) dct_dc_y_past = dct_dc_cb_past = dct_dc_cr_past = 1024;
				past_intra_address = a;
			}
			// Bit 32 >> i selects block i: 0 to 3 are luminance, 4 is Cb and 5 is Cr.
			coded_block_pattern = macroblock_intra ? 63 : macroblock_pattern ? (uint)walk(CBP_tree) : 0;
			for (int i = 0; i < 6; i++) if ((coded_block_pattern & 32 >> i) != 0) block(i);
		}
		previous_macroblock_address = macroblock_address;
	}

	/// <summary>
	/// Decodes one forward component into prev, held before full-pel scaling, and returns it in
	/// half-pel units.
	/// </summary>
	static int motion_vector(ref int prev)
	{
		int m = walk(MV_tree);
		if (m != 0)
		{
			bool negative = get_bits(1) == 1;
			// With forward_f 2, code 3 and residual 1: (3 - 1) * 2 + 1 + 1 = 6.
			m = (m - 1) * forward_f + (int)get_bits(forward_r_size) + 1;
			prev += negative ? -m : m;
		}
		// Wraps prev into [-16f, 16f - 1]: with f = 2, 30 + 6 = 36 becomes -28.
		if (prev >= 16 * forward_f) prev -= 32 * forward_f;
		if (prev < -16 * forward_f) prev += 32 * forward_f;
		return full_pel_forward_vector ? prev * 2 : prev;
	}

	/// <summary>
	/// Fills the macroblock in cur_frame from past_frame, displaced by the forward vector and
	/// averaged at half-pel positions.
	/// </summary>
	static void predict()
	{
		for (int c = 0; c < 3; c++)
		{
			int n = c == 0 ? 16 : 8, rx = c == 0 ? recon_right_for : recon_right_for / 2, ry = c == 0 ? recon_down_for : recon_down_for / 2;
			int*** f = c == 0 ? frame_buffer_Y : c == 1 ? frame_buffer_Cb : frame_buffer_Cr;
			// Splits into integer and half parts: -3 gives right_for -2 and half 1, a position of
			// -1.5.
			right_for = rx >> 1;
			right_half_for = rx & 1;
			down_for = ry >> 1;
			down_half_for = ry & 1;
			for (int y = macro_y * n; y < macro_y * n + n; y++)
				for (int x = macro_x * n; x < macro_x * n + n; x++)
				{
					int** p = f[past_frame] + y + down_for;
					int X = x + right_for;
					// With no half parts, all four terms are the same sample, giving an exact
					// copy; with only a horizontal half, the result is (a + b + 1) >> 1.
					f[cur_frame][y][x] = (p[0][X] + p[0][X + right_half_for] + p[down_half_for][X] + p[down_half_for][X + right_half_for] + 2) >> 2;
				}
		}
	}

	/// <summary>
	/// Decodes one 8 x 8 block, dequantizes it into dct_recon, inverse-transforms it and writes it
	/// into cur_frame; intra samples replace, and others add to the prediction.
	/// </summary>
	static void block(int i)
	{
		memset(dct_recon, 0, 128);
		int k = 0;
		if (macroblock_intra)
		{
			int s = walk(i < 4 ? DCsL_tree : DCsC_tree), d = 0;
			// A top bit of 0 marks a negative difference: s = 3 and bits 010 give 2 + 1 - 8 = -5.
			if (s > 0 && (d = (int)get_bits(s)) >> s - 1 == 0) d += 1 - (1 << s);
			ref int past = ref i < 4 ? ref dct_dc_y_past : ref i > 4 ? ref dct_dc_cr_past : ref dct_dc_cb_past;
			// The DC difference is in units of 8: from 1024, a difference of -5 gives 984.
			dct_recon[0] = (short)(past += d * 8);
			k = 1;
		}
		for (; ; k++)
		{
			// For a non-intra block's first coefficient, a leading 1 means run 0, level 1.
			int v = k == 0 && show_bits(1) == 1 ? (int)get_bits(1) : walk(RLC_tree);
			run = v >> 8;
			level = v & 255;
			// 0x2001 ends the block; any other run of 32 is an escape followed by a raw run and
			// level.
			if (v == 0x2001) break;
			if (run == 32)
			{
				run = (int)get_bits(6);
				level = (sbyte)get_bits(8);
				if (level == -128) level = (int)get_bits(8) - 256;
				else if (level == 0) level = (int)get_bits(8);
			}
			else if (get_bits(1) == 1) level = -level;
			// k skips run zero coefficients in zig-zag order.
			dct_zz.value[k += run] = level;
			coordinate z = zig_zag[k];
			// Intra level 3, scale 4, matrix 16: 2 * 3 * 4 * 16 / 16 = 24. Non-intra level -2,
			// scale 2, matrix 16: -5 * 2 = -10. Division truncates toward zero.
			int r = (2 * level + (macroblock_intra ? 0 : Math.Sign(level))) * quantizer_scale * (macroblock_intra ? intra_quant : non_intra_quant)[z.y][z.x] / 16;
			// Even results move one step toward zero, giving 23 and -9.
			if ((r & 1) == 0) r -= Math.Sign(r);
			dct_recon[z.y * 8 + z.x] = (short)Math.Max(-2048, Math.Min(2047, r));
		}
		idct();
		// Blocks 0 to 3 are the luminance quadrants, left to right and top to bottom, so block 3
		// sits at offset (8, 8); each chroma block covers the whole macroblock.
		int n = i < 4 ? 16 : 8, x = macro_x * n + (i & 1) * 8 % n, y = macro_y * n + (i & 2) * 4 % n;
		int** f = (i < 4 ? frame_buffer_Y : i > 4 ? frame_buffer_Cr : frame_buffer_Cb)[cur_frame];
		for (int p = 0; p < 64; p++)
		{
			int* q = &f[y + p / 8][x + p % 8];
			*q = clamp((macroblock_intra ? 0 : *q) + pel.value[p]);
		}
	}

	/// <summary>
	/// Separable inverse DCT into pel.value, row-major: the first pass transforms columns into t[y
	/// * 8 + u], and the second transforms each row. A lone DC of 1024 gives 128 at every sample.
	/// </summary>
	static void idct()
	{
		var t = new double[64];
		for (int i = 0; i < 64; i++)
			for (int v = 0; v < 8; v++) t[i] += idct_cos[v * 8 + (i >> 3)] * dct_recon[v * 8 + (i & 7)];
		for (int i = 0; i < 64; i++)
		{
			pel.value[i] = 0;
			for (int u = 0; u < 8; u++) pel.value[i] += idct_cos[u * 8 + (i & 7)] * t[(i & ~7) + u];
		}
	}

	/// <summary>
	/// Rounds to the nearest integer within 0 to 255, with halves rounding up.
	/// </summary>
	static int clamp(double x) => x < 0 ? 0 : x > 255 ? 255 : (int)(x + .5);
}
