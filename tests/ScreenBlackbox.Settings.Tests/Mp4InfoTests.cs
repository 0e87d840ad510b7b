/*
 * Builds minimal MP4 files in memory and checks that Mp4Info.FrameRate finds the video track's
 * rate. Box writes an ISO base media box: a 4-byte big-endian size that counts the 8-byte header,
 * then the 4-letter type, then the children's bytes. Each case is written to a temporary file,
 * because FrameRate reads a path.
 */
using System.Buffers.Binary;
using System.Text;
using ScreenBlackbox.Settings.Editor;

namespace ScreenBlackbox.Settings.Tests;

public class Mp4InfoTests
{
    private static byte[] Box(string type, params byte[][] children)
    {
        byte[] body = children.SelectMany(c => c).ToArray();
        var box = new byte[8 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(box, (uint)box.Length);
        Encoding.ASCII.GetBytes(type, box.AsSpan(4));
        body.CopyTo(box, 8);
        return box;
    }

    private static byte[] U32(params uint[] values) =>
        values.SelectMany(v => { var b = new byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, v); return b; }).ToArray();

    /// <summary>A moov with one track: handler, mdhd (version 0 or 1) and the sample count.</summary>
    private static byte[] Moov(string handler, uint timescale, uint duration, uint samples, bool version1 = false)
    {
        // The version-1 mdhd has the version in the top byte of its first word and 64-bit
        // creation, modification and duration fields (high words 0). Version 0 has 32-bit fields:
        // version/flags, creation, modification, timescale, duration and language.
        byte[] mdhd = version1
            ? Box("mdhd", U32(0x01000000, 0, 0, 0, 0, timescale, 0, duration, 0))
            : Box("mdhd", U32(0, 0, 0, timescale, duration, 0));
        // hdlr layout: version/flags, pre_defined, the 4-letter handler type, then three reserved
        // words.
        byte[] hdlr = Box("hdlr", U32(0, 0), Encoding.ASCII.GetBytes(handler), U32(0, 0, 0));
        // stsz with sample_size 0, followed by the sample count the rate is computed from.
        byte[] stsz = Box("stsz", U32(0, 0, samples));
        return Box("moov", Box("trak", Box("mdia", mdhd, hdlr, Box("minf", Box("stbl", stsz)))));
    }

    private static double? FrameRate(params byte[][] boxes)
    {
        // The temporary file is deleted in finally, even when FrameRate throws.
        string path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, boxes.SelectMany(b => b).ToArray());
            return Mp4Info.FrameRate(path);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void ReadsTheVideoTracksFrameRate()
    {
        byte[] ftyp = Box("ftyp", Encoding.ASCII.GetBytes("isom"));
        Assert.Equal(30, FrameRate(ftyp, Moov("vide", 30000, 1801800, 1800)));
        // 100 samples over 8000/1000 = 8 s give 12.5, read through the 64-bit field layout.
        Assert.Equal(12.5, FrameRate(ftyp, Moov("vide", 1000, 8000, 100, version1: true)));
    }

    [Fact]
    public void SkipsAnMdatBeforeMoov()
    {
        // 100,000 bytes of media before moov mean the reader must skip boxes by their size rather
        // than scan.
        byte[] mdat = Box("mdat", new byte[100_000]);
        Assert.Equal(60, FrameRate(Box("ftyp"), mdat, Moov("vide", 600, 600, 60)));
    }

    [Fact]
    public void NoVideoTrackOrNoMoovGivesNull()
    {
        // A sound-only track, a file with no moov and a zero timescale each give null rather than
        // a rate or an error.
        Assert.Null(FrameRate(Box("ftyp"), Moov("soun", 48000, 480000, 470)));
        Assert.Null(FrameRate(Box("ftyp"), Box("mdat", new byte[64])));
        Assert.Null(FrameRate(Box("ftyp"), Moov("vide", 0, 600, 60)));
    }
}
