/*
 * Tests for the binary model reader. Small helpers build models in memory in the reader's layout:
 * a four-byte ASCII signature, a part count, then for each part a name, a parent name, a position,
 * a material, vertex and index counts, the vertices and the indices. The tests check that VAM1 and
 * VAM2 data read back part for part and that the stream is left open and fully consumed. They also
 * check that every malformed layout is refused with InvalidDataException.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Airships.Core;
using Xunit;

namespace Airships.Tests
{
    public class ModelDataTests
    {
        // One part: a triangle at (1,2,3) with material 1; slot is written only for VAM2.
        static Action<BinaryWriter> Part(string name, string parent = "", float ny = 1, float u = 0.5f, int? slot = null, int[] indices = null) => w =>
        {
            Name(w, name); Name(w, parent);
            w.Write(1f); w.Write(2f); w.Write(3f); w.Write(1);
            indices = indices ?? new[] { 0, 1, 2 };
            // The vertex count is always 3 while the index count follows the array, so longer,
            // shorter or out-of-range lists can exercise the index checks.
            w.Write(3); w.Write(indices.Length);
            for (int v = 0; v < 3; v++)
            {
                // Eight floats per vertex: x equal to the vertex number, y and z zero, a normal of
                // (0, ny, 0), then u and 0.25 as v.
                foreach (float f in new[] { v, 0, 0, 0, ny, 0, u, 0.25f }) w.Write(f);
                if (slot.HasValue) w.Write(slot.Value);
            }
            foreach (int i in indices) w.Write(i);
        };

        /// <summary>
        /// The length is written as a 4-byte int followed by raw ASCII bytes, not in BinaryWriter's
        /// own string format with its variable-length prefix.
        /// </summary>
        static void Name(BinaryWriter w, string s) { w.Write(s.Length); w.Write(Encoding.ASCII.GetBytes(s)); }

        static byte[] Model(string signature, params Action<BinaryWriter>[] parts)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            // The signature goes out as raw bytes with no length prefix.
            w.Write(Encoding.ASCII.GetBytes(signature)); w.Write(parts.Length);
            foreach (var p in parts) p(w);
            return m.ToArray();
        }

        [Fact]
        public void ReadsVam1PartsInParentOrderAndLeavesTheStreamOpen()
        {
            // The second part names the first as its parent and carries six indices, two
            // triangles, all within its three vertices.
            var stream = new MemoryStream(Model("VAM1", Part("Hull"), Part("Mast_2", "Hull", indices: new[] { 2, 1, 0, 0, 1, 2 })));
            var model = ModelData.Read(stream);
            Assert.False(model.DirectUV);
            Assert.Equal(new[] { "Hull", "Mast_2" }, model.Parts.Select(p => p.Name));
            Assert.Equal(new[] { "", "Hull" }, model.Parts.Select(p => p.Parent));
            var mast = model.Parts[1];
            Assert.Equal((1f, 2f, 3f, 1), (mast.X, mast.Y, mast.Z, mast.Material));
            Assert.Equal(new[] { 2, 1, 0, 0, 1, 2 }, mast.Indices);
            var v = mast.Vertices[2];
            Assert.Equal((2f, 1f, 0.5f, 0.25f, 0), (v.X, v.NY, v.U, v.V, v.Slot));
            Assert.True(stream.CanRead);
            // Position equal to length shows the reader consumed every byte, and CanRead shows it
            // did not dispose the stream.
            Assert.Equal(stream.Length, stream.Position);
        }

        [Fact]
        public void ReadsVam2SlotsAndWideUVs()
        {
            var model = ModelData.Read(new MemoryStream(Model("VAM2", Part("Envelope", u: 99.5f, slot: 15))));
            Assert.True(model.DirectUV);
            Assert.Equal((15, 99.5f), (model.Parts[0].Vertices[0].Slot, model.Parts[0].Vertices[0].U));
        }

        public static TheoryData<string, byte[]> Refused
        {
            get
            {
                // A well-formed one-part model, which the last two cases extend by one byte or cut
                // short by two.
                var good = Model("VAM1", Part("A"));
                return new TheoryData<string, byte[]>
                {
                    { "unknown signature", Model("VAM3", Part("A")) },
                    { "duplicate name", Model("VAM1", Part("A"), Part("A")) },
                    { "parent after child", Model("VAM1", Part("B", "A"), Part("A")) },
                    { "normal too short", Model("VAM1", Part("A", ny: 0.97f)) },
                    { "VAM1 UV above 1", Model("VAM1", Part("A", u: 1.5f)) },
                    { "VAM2 UV beyond 100", Model("VAM2", Part("A", u: -100.5f, slot: 0)) },
                    { "index out of range", Model("VAM1", Part("A", indices: new[] { 0, 1, 3 })) },
                    { "incomplete triangles", Model("VAM1", Part("A", indices: new[] { 0, 1, 2, 0 })) },
                    { "bad name character", Model("VAM1", Part("A-1")) },
                    { "trailing byte", good.Concat(new byte[] { 0 }).ToArray() },
                    { "truncated", good.Take(good.Length - 2).ToArray() },
                };
            }
        }

        [Theory]
        [MemberData(nameof(Refused))]
        public void RefusesMalformedModels(string why, byte[] bytes)
        {
            _ = why; // names the case in the test output
            Assert.Throws<InvalidDataException>(() => ModelData.Read(new MemoryStream(bytes)));
        }

        [Fact]
        public void RefusesANullStream()
        {
            Assert.Throws<ArgumentNullException>(() => ModelData.Read(null));
        }
    }
}
