/*
 * Decodes the character's binary model file into models keyed by name: bones with rest poses,
 * meshes and animation clips. After a four-byte tag and version, two headers describe float and
 * int arrays whose 32-bit words are stored as byte planes and optionally delta-coded. Both pools
 * are rebuilt first because meshes and animation tracks refer to them by index. Any mismatch in
 * tag, version, track length or leftover bytes throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace GaaraMod
{
    //  Everything the character has is one binary blob, decoded here in memory.
    public static class GaaraPack
    {
        public static Dictionary<string, ModelData> Load( string file )
        {
            var blob = File.ReadAllBytes( file );
            using ( var r = new BinaryReader( new MemoryStream( blob, false ), Encoding.UTF8 ) )
            {
                if ( r.ReadByte() != 'H' || r.ReadByte() != 'Z' || r.ReadByte() != 'P' || r.ReadByte() != '1' )
                    throw new InvalidDataException( "GaaraModels.bin: bad magic" );
                // Only version 1 is accepted.
                var version = r.ReadInt32();
                if ( version != 1 )
                    throw new InvalidDataException( "GaaraModels.bin: version " + version );

                // One header per pool, each entry giving an array's length and delta stride.
                ReadHeads( r, out var floatLen, out var floatStride );
                ReadHeads( r, out var indLen, out var indStride );
                var floatWords = ReadPlanes( r );
                var intWords = ReadPlanes( r );

                var pool = new float[floatLen.Length][];
                int at = 0;
                for ( int i = 0; i < floatLen.Length; i++ )
                {
                    // Arrays sit end to end and at is the current one's start word: lengths 3 and
                    // 5 put the second at 3. Undelta works on raw bits before BlockCopy
                    // reinterprets them, with offsets times 4 for bytes.
                    Undelta( floatWords, at, floatLen[i], floatStride[i] );
                    var a = new float[floatLen[i]];
                    Buffer.BlockCopy( floatWords, at * 4, a, 0, floatLen[i] * 4 );
                    pool[i] = a;
                    at += floatLen[i];
                }
                var idx = new int[indLen.Length][];
                at = 0;
                for ( int i = 0; i < indLen.Length; i++ )
                {
                    Undelta( intWords, at, indLen[i], indStride[i] );
                    var a = new int[indLen[i]];
                    Buffer.BlockCopy( intWords, at * 4, a, 0, indLen[i] * 4 );
                    idx[i] = a;
                    at += indLen[i];
                }

                var models = new Dictionary<string, ModelData>();
                // Models follow the pools; a repeated key overwrites the earlier model.
                var count = r.ReadInt32();
                for ( int mi = 0; mi < count; mi++ )
                {
                    var key = r.ReadString();
                    var m = new ModelData();

                    m.bones = new BoneData[r.ReadInt32()];
                    for ( int i = 0; i < m.bones.Length; i++ )
                    {
                        var b = new BoneData { name = r.ReadString(), parent = r.ReadInt32() };
                        b.rest = new PoseData { p = Floats( r, 3 ), q = Floats( r, 4 ), s = Floats( r, 3 ) };
                        m.bones[i] = b;
                    }

                    m.meshes = new MeshData[r.ReadInt32()];
                    for ( int i = 0; i < m.meshes.Length; i++ )
                    {
                        var d = new MeshData { name = r.ReadString() };
                        // A nonzero flag byte means a texture name follows; otherwise it stays
                        // null.
                        if ( r.ReadByte() != 0 ) d.texture = r.ReadString();
                        d.color = Floats( r, r.ReadInt32() );
                        // A negative pool index leaves that array null.
                        d.v = PooledF( pool, r.ReadInt32() );
                        d.n = PooledF( pool, r.ReadInt32() );
                        d.uv = PooledF( pool, r.ReadInt32() );
                        d.bw = PooledF( pool, r.ReadInt32() );
                        d.bi = PooledI( idx, r.ReadInt32() );
                        d.tri = PooledI( idx, r.ReadInt32() );
                        m.meshes[i] = d;
                    }

                    m.clips = new ClipData[r.ReadInt32()];
                    for ( int i = 0; i < m.clips.Length; i++ )
                    {
                        var c = new ClipData { name = r.ReadString(), duration = r.ReadSingle(), loop = r.ReadByte() != 0 };
                        var frames = r.ReadInt32();
                        var bones = r.ReadInt32();
                        c.frames = new FrameData[frames];
                        for ( int f = 0; f < frames; f++ )
                        {
                            var fd = new FrameData { bones = new PoseData[bones] };
                            for ( int b = 0; b < bones; b++ )
                                fd.bones[b] = new PoseData { p = new float[3], q = new float[4], s = new float[3] };
                            c.frames[f] = fd;
                        }
                        // Track-major: for each bone, ten channels. Transposed here into
                        // frame-major.
                        for ( int b = 0; b < bones; b++ )
                            for ( int sub = 0; sub < 10; sub++ )
                            {
                                // Byte 0 means one constant for all frames; otherwise a float-pool
                                // index whose array must have exactly one value per frame.
                                var raw = r.ReadByte();
                                float constant = 0f;
                                float[] curve = null;
                                if ( raw == 0 ) constant = r.ReadSingle();
                                else
                                {
                                    curve = pool[r.ReadInt32()];
                                    if ( curve.Length != frames ) throw new InvalidDataException( "GaaraModels.bin: track length " + c.name );
                                }
                                for ( int f = 0; f < frames; f++ )
                                {
                                    var pose = c.frames[f].bones[b];
                                    float v = curve == null ? constant : curve[f];
                                    // Channels 0 to 2 are position, 3 to 6 rotation, 7 to 9 scale.
                                    if ( sub < 3 ) pose.p[sub] = v;
                                    else if ( sub < 7 ) pose.q[sub - 3] = v;
                                    else pose.s[sub - 7] = v;
                                }
                            }
                        m.clips[i] = c;
                    }
                    models[key] = m;
                }
                // The file must be consumed exactly.
                if ( r.BaseStream.Position != blob.Length )
                    throw new InvalidDataException( "GaaraModels.bin: trailing bytes" );
                return models;
            }
        }

        static void ReadHeads( BinaryReader r, out int[] len, out int[] stride )
        {
            int n = r.ReadInt32();
            len = new int[n]; stride = new int[n];
            for ( int i = 0; i < n; i++ ) { len[i] = r.ReadInt32(); stride[i] = r.ReadInt32(); }
        }

        /// <summary>
        /// Each word's bytes are stored in four planes of n bytes and reassembled low byte first:
        /// with n 2, word 0 takes bytes 0, 2, 4 and 6.
        /// </summary>
        static uint[] ReadPlanes( BinaryReader r )
        {
            int n = r.ReadInt32();
            var b = r.ReadBytes( n * 4 );
            if ( b.Length != n * 4 ) throw new EndOfStreamException( "GaaraModels.bin" );
            var w = new uint[n];
            for ( int i = 0; i < n; i++ )
                w[i] = (uint)b[i] | (uint)b[n + i] << 8 | (uint)b[2 * n + i] << 16 | (uint)b[3 * n + i] << 24;
            return w;
        }

        /// <summary>
        /// In-place prefix sum at the given stride, skipped for stride 0 or less. Ascending order
        /// means each addition uses a restored value; uint addition wraps. With stride 3, each x
        /// adds the previous x.
        /// </summary>
        static void Undelta( uint[] w, int start, int length, int stride )
        {
            if ( stride <= 0 ) return;
            for ( int i = start + stride; i < start + length; i++ ) w[i] += w[i - stride];
        }

        static float[] Floats( BinaryReader r, int n )
        {
            var a = new float[n];
            for ( int i = 0; i < n; i++ ) a[i] = r.ReadSingle();
            return a;
        }
        /// <summary>
        /// Returns the pool array itself, so entries with the same index share one array.
        /// </summary>
        static float[] PooledF( float[][] pool, int index ) => index < 0 ? null : pool[index];
        static int[] PooledI( int[][] pool, int index ) => index < 0 ? null : pool[index];
    }
}
