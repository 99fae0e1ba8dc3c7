using System;
using System.Runtime.InteropServices;
using NativeInterop;

/// <summary>
/// The hex manager (CHexManager, at bootloader + 1284): the Intel HEX file at 4, its record count at 8, the
/// records sent at 12, the image's CRC at 16.
/// </summary>
internal partial class Module1
{
	/// <summary>
	/// Loads the hex file chosen in the file dialog: opens it and counts its records. A file with a line that
	/// is not a record, or with none, is closed again. Returns whether a hex file is open.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	internal static unsafe bool HexManagerLoadFile(CHexManager* n)
	{
		CFileDialog dialog = default(CFileDialog);
		// 1: an Open dialog; 4 OFN_HIDEREADONLY; 0 and 1: the default structure size and the Vista style.
		FileDialogConstruct(&dialog, 1, Ansi("hex"), null, 4u, Ansi("Hex files (*.hex)|*.hex|All files (*.*)|*.*||"), null, 0u, 1);
		if (FileDialogDoModal(&dialog) == 1)
		{
			NativeHandle path = default(NativeHandle);
			FileDialogGetPathName(&dialog, &path);
			if (*(_iobuf**)((nint)n + 4) != null)
			{
				fclose(*(_iobuf**)((nint)n + 4));
			}
			_iobuf* file = fopen(StringViewGetString((StringView*)&path), Ansi("r"));
			StringDestruct(&path);
			*(_iobuf**)((nint)n + 4) = file;
			*(int*)((nint)n + 8) = 0;
			sbyte* line = stackalloc sbyte[600];
			bool hex = file != null;
			while (hex && fgets(line, 600, file) != null)
			{
				if (line[0] == ':')
				{
					(*(int*)((nint)n + 8))++;
				}
				else
				{
					hex = new string(line).Trim().Length == 0;
				}
			}
			if (file != null && (!hex || *(int*)((nint)n + 8) == 0))
			{
				fclose(file);
				*(_iobuf**)((nint)n + 4) = null;
			}
			HexManagerRewind(n);
		}
		FileDialogDestruct(&dialog);
		return *(_iobuf**)((nint)n + 4) != null;
	}

	/// <summary>
	/// The next record of the file as bytes (the line after its colon: length, address, type, data,
	/// checksum), counted at 12. Returns its length, 0 when none is left.
	/// </summary>
	internal static unsafe int HexManagerGetNextRecord(CHexManager* n, byte* record)
	{
		sbyte* line = stackalloc sbyte[600];
		if (*(_iobuf**)((nint)n + 4) == null)
		{
			return 0;
		}
		while (fgets(line, 600, *(_iobuf**)((nint)n + 4)) != null)
		{
			if (line[0] != ':')
			{
				continue;
			}
			int length = 0;
			for (sbyte* digit = line + 1; Uri.IsHexDigit((char)digit[0]) && Uri.IsHexDigit((char)digit[1]); digit += 2)
			{
				record[length++] = (byte)(Uri.FromHex((char)digit[0]) << 4 | Uri.FromHex((char)digit[1]));
			}
			(*(int*)((nint)n + 12))++;
			return length;
		}
		return 0;
	}

	/// <summary>
	/// The image that the file's data records make: from its lowest address to its highest, gaps 0xFF as in
	/// erased flash. Addresses follow the extended segment (type 2) and linear (type 4) records. Gives the
	/// start, the length and the CRC-16 of the image, and keeps the CRC at 16.
	/// </summary>
	internal static unsafe void HexManagerGetImage(CHexManager* n, uint* start, uint* length)
	{
		byte* record = stackalloc byte[300];
		uint low = uint.MaxValue;
		uint high = 0u;
		byte* image = null;
		for (int pass = 0; pass < 2; pass++)
		{
			HexManagerRewind(n);
			uint bases = 0u;
			int size;
			while ((size = HexManagerGetNextRecord(n, record)) >= 5)
			{
				uint address = bases + (uint)(record[1] << 8 | record[2]);
				switch (record[3])
				{
				case 0:
					if (pass == 0)
					{
						low = Math.Min(low, address);
						high = Math.Max(high, address + record[0]);
					}
					else
					{
						memcpy(image + (address - low), record + 4, record[0]);
					}
					break;
				case 2:
					bases = (uint)(record[4] << 8 | record[5]) << 4;
					break;
				case 4:
					bases = (uint)(record[4] << 8 | record[5]) << 16;
					break;
				}
			}
			if (pass == 0)
			{
				low = Math.Min(low, high);
				image = (byte*)malloc(high - low + 1u);
				memset(image, 255, high - low);
			}
		}
		*start = low;
		*length = high - low;
		*(ushort*)((nint)n + 16) = CalculateCrc((sbyte*)image, high - low);
		ReleaseMemory(image);
		HexManagerRewind(n);
	}
}
