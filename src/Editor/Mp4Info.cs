/*
 * Estimates a video's frame rate from the MP4 box structure alone. FrameRate finds the top-level
 * moov box by reading only box headers and seeking past the others, loads it into memory, and
 * walks its trak boxes until a video track yields a rate. That rate is the stsz sample count times
 * the mdhd timescale, divided by the mdhd duration. A missing box, a zero field, or an I/O or
 * access error gives null.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace ScreenBlackbox.Settings.Editor;

/// <summary>
/// Just enough MP4 box reading to find the frame rate.
/// </summary>
public static class Mp4Info
{
	public static double? FrameRate(string path)
	{
		try
		{
			using var file = File.OpenRead(path);
			var moov = ReadTopLevelBox(file, "moov");
			if (moov is null) return null;
			// Offset 8 skips moov's own size and type header.
			foreach (var (type, bodyStart, bodyEnd) in Children(moov, 8, moov.Length))
			{
				if (type != "trak") continue;
				var fps = FrameRateOfTrack(moov, bodyStart, bodyEnd);
				if (fps is { } v) return v;
			}
		}
		catch (IOException) { }
		catch (UnauthorizedAccessException) { }
		return null;
	}

	static double? FrameRateOfTrack(byte[] d, int start, int end)
	{
		var mdia = Find(d, start, end, "mdia");
		if (mdia is null) return null;
		var hdlr = Find(d, mdia.Value.Start, mdia.Value.End, "hdlr");
		// The hdlr body holds 4 bytes of version and flags and 4 pre-defined bytes, then the
		// handler type at offset 8, and only "vide" tracks qualify.
		if (hdlr is null || hdlr.Value.End - hdlr.Value.Start < 12
			|| Encoding.ASCII.GetString(d, hdlr.Value.Start + 8, 4) != "vide")
			return null;
		var mdhd = Find(d, mdia.Value.Start, mdia.Value.End, "mdhd");
		var stsz = Find(d, mdia.Value.Start, mdia.Value.End, "minf", "stbl", "stsz");
		if (mdhd is null || stsz is null || stsz.Value.End - stsz.Value.Start < 12)
			return null;
		uint timescale;
		ulong duration;
		// Version 1 of mdhd uses 64-bit creation and modification times, which moves the timescale
		// to offset 20 and the 64-bit duration to 24.
		if (d[mdhd.Value.Start] == 1)
		{
			timescale = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(mdhd.Value.Start + 20));
			duration = BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(mdhd.Value.Start + 24));
		}
		else
		{
			timescale = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(mdhd.Value.Start + 12));
			duration = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(mdhd.Value.Start + 16));
		}
		// The sample count sits at offset 8 of the stsz body, after version, flags and the sample
		// size.
		var count = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(stsz.Value.Start + 8));
		if (timescale == 0 || duration == 0 || count == 0)
			return null;
		var fps = (double)count * timescale / duration;
		// For example, 1800 samples at timescale 30000 over a duration of 1801800 give 29.97,
		// which is within 0.05 of 30 and so is returned as 30, while 24.5 stays 24.5.
		var rounded = Math.Round(fps);
		return Math.Abs(fps - rounded) < 0.05 ? rounded : Math.Round(fps, 3);
	}

	static (int Start, int End)? Find(byte[] d, int start, int end, params string[] path)
	{
		foreach (var (type, bodyStart, bodyEnd) in Children(d, start, end))
		{
			if (type != path[0]) continue;
			// The path goes down one level per name, taking the first matching child at each
			// level.
			return path.Length == 1 ? (bodyStart, bodyEnd) : Find(d, bodyStart, bodyEnd, path[1..]);
		}
		return null;
	}

	static IEnumerable<(string Type, int Start, int End)> Children(byte[] d, int start, int end)
	{
		var p = start;
		while (p + 8 <= end)
		{
			long size = BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(p));
			int header = 8;
			// A size of 1 means a 64-bit size follows the type, which makes the header 16 bytes.
			if (size == 1 && p + 16 <= end)
			{
				size = (long)BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(p + 8));
				header = 16;
			}
			// A size below the header length, including 0, or a box running past its parent ends
			// the walk.
			if (size < header || p + size > end) yield break;
			yield return (Encoding.ASCII.GetString(d, p + 4, 4), p + header, (int)(p + size));
			p += (int)size;
		}
	}

	/// <summary>A top-level box read on demand (seeks past mdat).</summary>
	static byte[]? ReadTopLevelBox(FileStream file, string type)
	{
		Span<byte> header = stackalloc byte[16];
		long position = 0;
		while (position + 8 <= file.Length)
		{
			file.Position = position;
			if (file.Read(header) < 8) return null;
			long size = BinaryPrimitives.ReadUInt32BigEndian(header);
			if (size == 1) size = (long)BinaryPrimitives.ReadUInt64BigEndian(header[8..]);
			else if (size == 0) size = file.Length - position;
			if (size < 8) return null;
			if (Encoding.ASCII.GetString(header[4..8]) == type)
			{
				// Boxes over 64 MiB are refused instead of being loaded into memory.
				if (size > 64 * 1024 * 1024) return null;
				var data = new byte[size];
				file.Position = position;
				file.ReadExactly(data);
				return data;
			}
			position += size;
		}
		return null;
	}
}
