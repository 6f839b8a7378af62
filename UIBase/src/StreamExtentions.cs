using System.IO;
using Marshal = System.Runtime.InteropServices.Marshal;

namespace UIBase
{
    public static class StreamExtentions
    {
        /// <summary>
        /// [拡張メソッド] 指定された値型の構造体として 
        /// <see cref="Stream"/> を読み込みます
        /// </summary>
        /// <typeparam name="T">読み込む構造体の型</typeparam>
        /// <returns>読み取られた構造体を返します</returns>
        public static T ReadStruct<T>(this Stream stream) where T : struct
        {
            // Uses the unmanaged layout size, so the byte count matches what PtrToStructure copies
            // out.
            var size       = Marshal.SizeOf(typeof(T));
            var buffer     = new byte[size];
            var readBytes  = stream.Read(buffer, 0, size);
            // A stream may give fewer bytes per read; one that ends inside the struct gives none.
            while (readBytes < size)
            {
                var more = stream.Read(buffer, readBytes, size - readBytes);
                if (more == 0)
                {
                    throw new EndOfStreamException();
                }
                readBytes += more;
            }
            // Pinned so the garbage collector cannot move the array while its raw address is read.
            var bufferHandle = System.Runtime.InteropServices.GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
            var structure = (T)Marshal.PtrToStructure(bufferHandle.AddrOfPinnedObject(), typeof(T));
            bufferHandle.Free();
            return structure;
        }
    }
}
