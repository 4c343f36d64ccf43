/*
 * Declares the tree node, coordinate and fixed 64-value arrays the decoder uses.
 */
global using System;
global using System.Drawing;

internal unsafe struct node
{
	internal int value;
	/// <summary>
	/// walk and tree address one as zero + 1, so this field order must stay.
	/// </summary>
	internal node* zero, one;
}

internal struct coordinate
{
	internal int x, y;
}

internal unsafe struct PelArray
{
	internal fixed double value[64];
}

internal unsafe struct DctCoefficientArray
{
	internal fixed int value[64];
}

internal struct ScanArray { }

internal struct PatternCodeArray { }

internal struct _iobuf { }
