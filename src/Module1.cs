/*
 * Holds the decoder's working state as static fields of an unsafe partial class, grouped by the
 * sequence, group-of-pictures, picture, slice, macroblock and block layers its comments name, plus
 * bit-reader, frame-buffer and input-file state. Because every field is static, all methods of the
 * partial class share one copy, so one stream is decoded at a time and a value written by one step
 * stays visible to later steps until overwritten. The rest of the class binds C runtime functions
 * through P/Invoke for memory management, byte-wise file reading and seeking, timing and process
 * control.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

internal unsafe partial class Module1
{
    // bit reader state
    internal static int bit_buffer;
    internal static int bit_count;

    // variable-length code trees and run/level decoding
    internal static node* RLC_tree;
    internal static bool sign;
    internal static int level;
    internal static int run;
    internal static node* DCsC_tree;
    internal static node* DCsL_tree;
    internal static node* CBP_tree;
    internal static node* MV_tree;
    internal static node** MT_tree;
    internal static node* MA_tree;
    internal static coordinate* zig_zag;
    internal static PelArray pel;

    // motion vectors
    internal static int down_half_for;
    internal static int right_half_for;
    internal static int down_for;
    internal static int right_for;
    internal static int down_big;
    internal static int down_little;
    internal static int right_big;
    internal static int right_little;
    internal static int complement_vertical_forward_r;
    internal static int complement_horizontal_forward_r;
    internal static int recon_down_for_prev;
    internal static int recon_right_for_prev;
    internal static int recon_down_for;
    internal static int recon_right_for;

    // block decoding
    internal static int past_intra_address;
    internal static int dct_dc_cr_past;
    internal static int dct_dc_cb_past;
    internal static int dct_dc_y_past;
    internal static short* dct_recon;
    internal static DctCoefficientArray dct_zz;
    internal static ScanArray scan;
    internal static int** non_intra_quant;
    internal static int** intra_quant;
    internal static int dct_coeff_next;
    internal static int dct_coeff_first;
    internal static int dct_dc_size_chrominance;
    internal static uint dct_dc_differential;
    internal static int dct_dc_size_luminance;

    // macroblock layer
    internal static int macro_x;
    internal static int macro_y;
    internal static bool end_of_macroblock;
    internal static PatternCodeArray pattern_code;
    internal static uint coded_block_pattern;
    internal static uint motion_vertical_backward_r;
    internal static int motion_vertical_backward_code;
    internal static uint motion_horizontal_backward_r;
    internal static int motion_horizontal_backward_code;
    internal static uint motion_vertical_forward_r;
    internal static int motion_vertical_forward_code;
    internal static uint motion_horizontal_forward_r;
    internal static int motion_horizontal_forward_code;
    internal static bool macroblock_intra;
    internal static bool macroblock_pattern;
    internal static bool macroblock_motion_backward;
    internal static bool macroblock_motion_forward;
    internal static bool macroblock_quant;
    internal static uint macroblock_type;
    internal static uint macroblock_address_increment;

    // slice layer
    internal static int quantizer_scale;
    internal static uint slice_vertical_position;

    // picture layer
    internal static int backward_f;
    internal static int backward_r_size;
    internal static int forward_f;
    internal static int forward_r_size;
    internal static int backward_f_code;
    internal static bool full_pel_backward_vector;
    internal static int forward_f_code;
    internal static bool full_pel_forward_vector;
    internal static uint vbv_delay;
    internal static uint picture_coding_type;
    internal static uint temporal_reference;

    // group of pictures layer
    internal static bool broken_link;
    internal static bool closed_gop;
    internal static uint time_code_pictures;
    internal static uint time_code_seconds;
    internal static uint time_code_minutes;
    internal static uint time_code_hours;
    internal static bool drop_frame_flag;

    // sequence layer
    internal static bool constrained_parameter_flag;
    internal static uint vbv_buffer_size;
    internal static bool marker_bit;
    internal static uint bit_rate;
    internal static uint picture_rate;
    internal static uint pel_aspect_ratio;
    internal static uint next_start_code;

    internal static int previous_macroblock_address;
    internal static int macroblock_address;
    internal static uint mb_height;
    internal static uint mb_width;
    internal static uint in_h;
    internal static uint in_w;

    // frame buffers
    internal static int past_frame;
    internal static int cur_frame;
    internal static int*** frame_buffer_Cr;
    internal static int*** frame_buffer_Cb;
    internal static int*** frame_buffer_Y;
    internal static int picture_counter;

    // input file
    internal static _iobuf* in_file;
    internal static long offset;
    internal static long total_length;
    internal static long end_pointer;
    internal static long start_pointer;
    internal static bool dialog_OK;
    internal static int period;
    internal static int c_start;

    /// <summary>
    /// Returns processor ticks since process start as a C clock_t, which is 32 bits on Windows and
    /// so fits an int; dividing a tick difference by CLOCKS_PER_SEC gives seconds.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "clock", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int clock();

    /// <summary>
    /// Cdecl means the caller pops the arguments, matching how the C runtime exports these
    /// functions. Memory from OperatorNew must go back through OperatorDelete, not free, because
    /// C++ new and delete form their own pair.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "??2@YAPAXI@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void* OperatorNew(uint size);

    [DllImport("MSVCR90.dll", EntryPoint = "??3@YAXPAX@Z", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void OperatorDelete(void* pointer);

    [DllImport("MSVCR90.dll", EntryPoint = "free", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void free(void* pointer);

    /// <summary>
    /// Returns uninitialized bytes, or null when the request cannot be met; release the block with
    /// free.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "malloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void* malloc(uint size);

    /// <summary>
    /// Allocates count times size bytes already set to zero, so buffers need no separate memset;
    /// returns null on failure.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "calloc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void* calloc(uint count, uint size);

    /// <summary>
    /// Only the low byte of value is written, into each of count bytes; the destination pointer is
    /// returned.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "memset", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void* memset(void* pointer, int value, uint count);

    /// <summary>
    /// Source and destination must not overlap, since memcpy gives no defined result when they
    /// share bytes.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "memcpy", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void* memcpy(void* destination, void* source, uint count);

    /// <summary>
    /// Both arguments are null-terminated 8-bit strings, not .NET strings, and a null return means
    /// the file could not be opened.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "fopen", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern _iobuf* fopen(sbyte* filename, sbyte* mode);

    [DllImport("MSVCR90.dll", EntryPoint = "fclose", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fclose(_iobuf* stream);

    /// <summary>
    /// The long matches the 64-bit fpos_t of the Windows C runtime, so a position taken with
    /// fgetpos can be restored here exactly.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "fsetpos", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fsetpos(_iobuf* stream, long* position);

    /// <summary>
    /// Returns an int rather than a byte so that the end-of-file value -1 stays distinct from the
    /// byte values 0 to 255.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "getc", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int getc(_iobuf* stream);

    /// <summary>
    /// Offset is a 32-bit C long on Windows, which limits a single seek to about 2 GB; origin 0, 1
    /// and 2 mean start, current position and end.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "fseek", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fseek(_iobuf* stream, int offset, int origin);

    [DllImport("MSVCR90.dll", EntryPoint = "fgetpos", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fgetpos(_iobuf* stream, long* position);

    /// <summary>
    /// Ends the whole process from native code and does not return, so no code after the call runs.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "exit", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern void exit(int status);

    /// <summary>
    /// Hands a null-terminated command string to the operating system's command interpreter and
    /// returns its exit status.
    /// </summary>
    [DllImport("MSVCR90.dll", EntryPoint = "system", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    public static extern int system(sbyte* command);
}
