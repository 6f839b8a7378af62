using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

namespace UIBase.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// Pack = 1 leaves no padding, so the struct is 4 + 2 + 8 = 14 bytes, the same bytes
        /// BinaryWriter wrote.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Header
        {
            public int Magic;
            public short Version;
            public double Scale;
        }

        [Fact]
        public void RandomDoubleInRangeAndStructFromStream()
        {
            // A fixed seed keeps the run repeatable.
            var random = new Random(7);
            for (int i = 0; i < 100; i++)
            {
                var value = random.Next(-2.5, 4.0);
                Assert.InRange(value, -2.5, 4.0);
                // The upper bound is exclusive: values lie in [-2.5, 4.0).
                Assert.NotEqual(4.0, value);
            }

            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write(0x4C4D4433);
            writer.Write((short)2);
            writer.Write(0.5);
            // A trailing int after the struct, which ReadStruct must leave unread; the position
            // stays at 14.
            writer.Write(99);
            stream.Position = 0;
            var header = stream.ReadStruct<Header>();
            Assert.Equal(0x4C4D4433, header.Magic);
            Assert.Equal(2, header.Version);
            Assert.Equal(0.5, header.Scale);
            Assert.Equal(14, stream.Position);
            // A stream that ends inside the struct gives no struct.
            Assert.Throws<EndOfStreamException>(() => new MemoryStream(new byte[] { 1, 2, 3 }).ReadStruct<Header>());
        }
    }
}
