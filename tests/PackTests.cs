/*
 * Builds small binary packs in memory in the loader's layout, writes each one to a temp file and
 * loads it with GaaraPack.Load. One test checks decoding of byte planes, delta strides, shared
 * pool arrays and a clip track; the other checks rejection of bad headers, a bad track length,
 * trailing bytes and a cut file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace GaaraMod.Tests
{
    /// <summary>GaaraPack.Load on small packs written here in its format.</summary>
    public class PackTests
    {
        // Writes a pack: float arrays and int arrays (each with a delta stride) and one model
        // "M" with one bone, one mesh naming pool arrays, and one clip whose track 0 is pooled.
        static byte[] Pack(float[][] floats, int[] fStride, int[][] ints, int[] iStride, int trackIndex = 2,
            string magic = "HZP1", int version = 1, bool trailing = false)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms, Encoding.UTF8);
            // Header: the magic as four ASCII bytes, then the version as an int.
            w.Write(Encoding.ASCII.GetBytes(magic)); w.Write(version);
            // The encoded words of every float array go into one stream and those of every int
            // array into another; each stream is written as planes.
            var fw = new List<uint>(); var iw = new List<uint>();
            w.Write(floats.Length);
            // Floats are taken as their raw bits, so delta encoding works on the uint words.
            for (int i = 0; i < floats.Length; i++) { w.Write(floats[i].Length); w.Write(fStride[i]); fw.AddRange(Encode(Array.ConvertAll(floats[i], BitConverter.SingleToUInt32Bits), fStride[i])); }
            w.Write(ints.Length);
            for (int i = 0; i < ints.Length; i++) { w.Write(ints[i].Length); w.Write(iStride[i]); iw.AddRange(Encode(Array.ConvertAll(ints[i], v => (uint)v), iStride[i])); }
            Planes(w, fw); Planes(w, iw);
            w.Write(1); w.Write("M");
            // A single bone named "root" with parent -1.
            w.Write(1); w.Write("root"); w.Write(-1);
            foreach (var f in new float[] { 0, 0, 0, 0, 0, 0, 1, 1, 1, 1 }) w.Write(f);
            w.Write(1); w.Write("mesh"); w.Write((byte)0); w.Write(0);
            w.Write(0); w.Write(0); w.Write(-1); w.Write(-1); w.Write(-1); w.Write(0);
            // Clip "idle" with two frames, whose pooled track must hold two values.
            w.Write(1); w.Write("idle"); w.Write(1f); w.Write((byte)1); w.Write(2); w.Write(1);
            // Track 0 is pooled: a flag byte 1, then a pool index; the default 2 picks {7, 8}, one
            // value per frame.
            w.Write((byte)1); w.Write(trackIndex);
            // The other nine channels are constant (flag 0 plus one value); channel 6 is 1, which
            // comes back as q[3].
            for (int c = 1; c < 10; c++) { w.Write((byte)0); w.Write(c == 6 ? 1f : 0f); }
            // One extra byte past the end, to trip the loader's trailing check.
            if (trailing) w.Write((byte)0);
            return ms.ToArray();
        }
        static uint[] Encode(uint[] words, int stride)
        {
            var o = (uint[])words.Clone();
            // Each word has the word one stride earlier subtracted, read from the unchanged copy,
            // with uint wrap; stride 1 turns {0,1,2,2,1,3} into {0,1,1,0,0xFFFFFFFF,2}. Stride 0
            // leaves the words as they are.
            if (stride > 0) for (int i = o.Length - 1; i >= stride; i--) o[i] -= words[i - stride];
            return o;
        }
        static void Planes(BinaryWriter w, List<uint> words)
        {
            w.Write(words.Count);
            // Writes plane p as byte p of every word, lowest byte first.
            for (int p = 0; p < 4; p++) foreach (var x in words) w.Write((byte)(x >> (8 * p)));
        }
        static Dictionary<string, ModelData> Load(byte[] blob)
        {
            var path = Path.GetTempFileName();
            // The loader takes a path; the temp file is deleted in finally even when loading
            // throws.
            try { File.WriteAllBytes(path, blob); return GaaraPack.Load(path); }
            finally { File.Delete(path); }
        }

        static readonly float[][] Floats = { new float[] { 1.5f, -2f, 3f, 4.25f, 5f, 6f }, new float[] { 0.1f, 0.2f }, new float[] { 7f, 8f } };

        [Fact]
        public void DecodesPlanesDeltasAndSharedPoolArrays()
        {
            // Strides 3, 0 and 1 put a different delta on each float array and stride 1 on the
            // triangle ints.
            var m = Load(Pack(Floats, new[] { 3, 0, 1 }, new[] { new[] { 0, 1, 2, 2, 1, 3 } }, new[] { 1 }))["M"];
            Assert.Equal(Floats[0], m.meshes[0].v);
            // v and n name the same pool index, so both hold the one array.
            Assert.Same(m.meshes[0].v, m.meshes[0].n);
            Assert.Null(m.meshes[0].uv);
            Assert.Equal(new[] { 0, 1, 2, 2, 1, 3 }, m.meshes[0].tri);
            Assert.Equal(new[] { 7f, 8f }, new[] { m.clips[0].frames[0].bones[0].p[0], m.clips[0].frames[1].bones[0].p[0] });
            Assert.Equal(1f, m.clips[0].frames[1].bones[0].q[3]);
            Assert.Equal("root", m.bones[0].name);
        }

        [Fact]
        public void RejectsBadMagicVersionTrackLengthAndTrailingBytes()
        {
            var ints = new[] { new[] { 0, 1, 2 } }; var st = new[] { 0 }; var fs = new[] { 0, 0, 0 };
            Assert.Contains("magic", Assert.Throws<InvalidDataException>(() => Load(Pack(Floats, fs, ints, st, magic: "HZP2"))).Message);
            Assert.Contains("version", Assert.Throws<InvalidDataException>(() => Load(Pack(Floats, fs, ints, st, version: 2))).Message);
            // Pool array 0 has six values, but the clip has two frames.
            Assert.Contains("track length", Assert.Throws<InvalidDataException>(() => Load(Pack(Floats, fs, ints, st, trackIndex: 0))).Message);
            Assert.Contains("trailing", Assert.Throws<InvalidDataException>(() => Load(Pack(Floats, fs, ints, st, trailing: true))).Message);
            var cut = Pack(Floats, fs, ints, st);
            // A file one byte short fails in the reader itself, with EndOfStreamException rather
            // than InvalidDataException.
            Assert.Throws<EndOfStreamException>(() => Load(cut.AsSpan(0, cut.Length - 1).ToArray()));
        }
    }
}
