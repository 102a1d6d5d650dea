namespace DayConv;

using System.IO.Compression;
using System.Security.Cryptography;

/// <summary>One file change: apply the ops to the source file bytes and the result must be the md5
/// the patch was made against.</summary>
public sealed class PatchEntry
{
	public string Target, Source;
	public byte[] SourceMd5, TargetMd5, Ops;
	public int TargetSize;

	/// <summary>Applies the ops (0 = copy N bytes from the source at a given offset, otherwise N inline bytes).</summary>
	public byte[] Apply(byte[] src)
	{
		if (Source.Length > 0 && !MD5.HashData(src).SequenceEqual(SourceMd5))
			throw new InvalidDataException(Source + " on the disc is not the expected file.");
		var dst = new byte[TargetSize];
		int o = 0, p = 0;
		// Reads a little-endian base-128 number: 7 bits per byte, and a set high bit means more
		// bytes follow. For example, bytes 0x AC 02 give 0x2C + (2 << 7) = 300.
		int Varint() { int v = 0, sh = 0; byte b; do { b = Ops[p++]; v |= (b & 0x7F) << sh; sh += 7; } while ((b & 0x80) != 0); return v; }
		while (p < Ops.Length)
		{
			byte tag = Ops[p++];
			if (tag == 0)
			{
				int so = Varint(), n = Varint();
				// Copies n bytes from src at offset so. BlockCopy throws if the range runs past
				// src or dst.
				Buffer.BlockCopy(src, so, dst, o, n); o += n;
			}
			else
			{
				int n = Varint();
				// The n literal bytes sit in Ops right after their length, so p skips over them.
				Buffer.BlockCopy(Ops, p, dst, o, n); p += n; o += n;
			}
		}
		// Both checks are needed: the ops must fill exactly TargetSize bytes, and the result must
		// hash to TargetMd5.
		if (o != TargetSize || !MD5.HashData(dst).SequenceEqual(TargetMd5))
			throw new InvalidDataException("Patching " + Target + " gave a wrong result.");
		return dst;
	}
}

public static class Patch
{
	/// <summary>Reads the DAYP patch data embedded in the tool.</summary>
	public static List<PatchEntry> Load()
	{
		using var zs = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("patch.bin") ?? throw new InvalidDataException("The patch data is missing from the tool.");
		// A zlib stream: DeflateStream reads what follows its 2-byte header.
		zs.Position = 2;
		using var ds = new DeflateStream(zs, CompressionMode.Decompress);
		using var mem = new MemoryStream();
		ds.CopyTo(mem);
		var r = new BinaryReader(new MemoryStream(mem.ToArray()));
		// Strings are UTF-8 with a UInt16 byte-length prefix.
		string Str() => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadUInt16()));
		if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)) != "DAYP" || r.ReadUInt32() != 1)
			throw new InvalidDataException("Bad patch data.");
		int n = (int)r.ReadUInt32();
		var list = new List<PatchEntry>();
		for (int i = 0; i < n; i++)
		{
			// Initializers run in order, which matches the record layout: target, source, source
			// md5, target md5, then size and length-prefixed ops.
			var e = new PatchEntry { Target = Str(), Source = Str(), SourceMd5 = r.ReadBytes(16), TargetMd5 = r.ReadBytes(16) };
			e.TargetSize = (int)r.ReadUInt32();
			e.Ops = r.ReadBytes((int)r.ReadUInt32());
			list.Add(e);
		}
		return list;
	}
}
