using System;
using System.Text;
using System.Text.Unicode;
using System.Runtime.InteropServices;

namespace ThreeDML.FeatureLayer {

public class SWIGStringHelper {

  [return: MarshalAs(UnmanagedType.LPWStr)]
  private delegate string SWIGStringDelegate(IntPtr chars);
  /// <summary>
  /// Kept in a static field so the delegate handed to native code is not garbage collected while
  /// OGR may still call it.
  /// </summary>
  static SWIGStringDelegate stringDelegate = new SWIGStringDelegate(CreateString);
  static DecoderExceptionFallback DecoderExceptionFallback = new DecoderExceptionFallback();

  [DllImport("ogr_wrap", EntryPoint="SWIGRegisterStringCallback_Ogr")]
  static extern void SWIGRegisterStringCallback_Ogr(SWIGStringDelegate stringDelegate);

  /// <summary>
  /// Registers the callback once per process, before OGR first hands a native string to managed
  /// code.
  /// </summary>
  static SWIGStringHelper() {
    SWIGRegisterStringCallback_Ogr(stringDelegate);
  }

  /// <summary>
  /// Turns a NUL-terminated native byte string into a managed string. A null pointer gives null.
  /// </summary>
  static private string CreateString(IntPtr stringPtr) {
    if (stringPtr == IntPtr.Zero) {
      return null;
    }
    // The length excludes the terminating NUL, so an empty native string gives an empty byte
    // array.
    int len = 0;
    while (Marshal.ReadByte(stringPtr, len) != 0) ++len;
    byte[] strbuf = new byte[len];
    Marshal.Copy(stringPtr, strbuf, 0, len);
    
    // If the string is UTF-8, we're done.
    if(IsUtf8(strbuf))
      return Encoding.UTF8.GetString(strbuf);

    // If the string triggers a DecoderFallback, it's in the default text encoding.
    Decoder testDecoder = Encoding.Default.GetDecoder();
    // Makes invalid bytes throw instead of being replaced, so the count call below serves as a
    // validity test.
    testDecoder.Fallback = DecoderExceptionFallback;

    try {
      testDecoder.GetCharCount(strbuf, 0, strbuf.Length);
    }
    catch(DecoderFallbackException) {
      // In this case, it's not valid UTF-8, and not in the default text
      // encoding.  We're going to pretend it's UTF-8 anyway, until someone
      // complains.
      return Encoding.UTF8.GetString(strbuf);
    }

    return Encoding.Default.GetString(strbuf);
  }

  /// <summary>
  /// The value equals the byte length of one UTF-8 character. None marks an invalid start.
  /// </summary>
  private enum MultibyteRank {
    None = 0,
    One = 1,
    Two = 2,
    Three = 3,
    Four = 4
  }

  /// <summary>
  /// Returns the number of bytes of the UTF-8 character starting at the given offset,
  /// or None if no valid UTF-8 character starts there.
  /// </summary>
  /// <param name="bytes">An array of bytes that MAY contain a valid UTF-8 string.</param>
  /// <param name="offset">The offset into the byte array to start reading.</param>
  /// <param name="length">The number of bytes that may be read.</param>
  /// <returns>The length of the UTF-8 character, or None.</returns>
  private static SWIGStringHelper.MultibyteRank GetUtf8MultibyteRank (byte[] bytes, int offset = 0, int length = 4) {
    if (bytes == null)
      throw new ArgumentNullException ("bytes");

    if (offset < 0 || offset > bytes.Length)
      throw new ArgumentOutOfRangeException ("offset", "Offset is out of range.");
    
    // Callers pass at most 4 because no UTF-8 sequence is longer.
    if (length < 0 || length > 4)
      throw new ArgumentOutOfRangeException ("length", "Only values 1-4 are valid.");

    if (offset + length > bytes.Length)
      throw new ArgumentOutOfRangeException ("offset", "The specified range is outside of the specified buffer.");
    
    //Scan for multibyte UTF-8 characters.
    
    //The number of expected fallback bytes after the lead byte    
    if (length > 3 && IsLead4(bytes[offset]))
      if (IsExtendedByte(bytes[offset + 1]) && IsExtendedByte(bytes[offset + 2]) && IsExtendedByte(bytes[offset + 3]))
        return MultibyteRank.Four;
    
    // Longer sequences are tried first, so a valid lead byte is never treated as a shorter
    // character.
    if (length > 2 && IsLead3(bytes[offset]))
      if (IsExtendedByte(bytes[offset + 1]) && IsExtendedByte(bytes[offset + 2]))
        return MultibyteRank.Three;
  
    if (length > 1 && IsLead2(bytes[offset]))
      if (IsExtendedByte(bytes[offset + 1]))
        return MultibyteRank.Two;

    // A lone byte is valid only when it is ASCII. A stray continuation byte or a truncated
    // sequence gives None.
    return bytes[offset] < 0x80 ? MultibyteRank.One : MultibyteRank.None;
  }

  /// <summary>
  /// Lead and continuation byte ranges of UTF-8.
  /// </summary>
  private static bool IsLead4 (byte b) { return b >= 0xf0 && b < 0xf8; }
  private static bool IsLead3 (byte b) { return b >= 0xe0 && b < 0xf0; }
  private static bool IsLead2 (byte b) { return b >= 0xc0 && b < 0xe0; }
  private static bool IsExtendedByte (byte b) { return b >= 0x80 && b < 0xc0; }
  
  /// <summary>
  /// Returns true if the passed range of bytes contains a valid UTF-8 string, 
  /// false if not.
  /// </summary>
  /// <param name="bytes">An array of bytes that MAY contain a valid UTF-8 string.</param>
  /// <param name="offset">The offset into the byte array to start reading.</param>
  /// <param name="length">The number of bytes to read.</param>
  /// <returns>A value indicating whether or not the passed range of bytes contains a valid UTF-8 string.</returns>
  private static bool IsUtf8 (byte[] bytes, int offset = 0, int? length = null) 
  {
    if (bytes == null)
      throw new ArgumentNullException ("bytes");
      
    // Defaults to the rest of the array after offset.
    length = length ?? (bytes.Length - offset);

    if (offset < 0 || offset > bytes.Length)
      throw new ArgumentOutOfRangeException ("offset", "Offset is out of range.");

    if (length < 0)
      throw new ArgumentOutOfRangeException ("length");

    if (offset + length > bytes.Length)
      throw new ArgumentOutOfRangeException ("offset", "The specified range is outside of the specified buffer.");

    // Walks one character at a time. The window is capped at the bytes left, so a sequence cut off
    // at the end fails. An empty range returns true.
    int remainingBytes = length.Value;
    while (remainingBytes > 0) {
      var rank = GetUtf8MultibyteRank (bytes, offset, Math.Min (4, remainingBytes));
      
      if (rank == MultibyteRank.None)
        return false;

      int advance = (int)rank;
      offset += advance;
      remainingBytes -= advance;
    }
    
    return true;
  }

  /// <summary>
  /// Tries to guess the text encoding of a byte array, returning null if no
  /// encoding could be guessed.
  /// </summary>
  /// <param name="bytes">The byte array to consider.</param>
  /// <param name="offset">The offset into the byte array to start reading.</param>
  /// <param name="length">The number of bytes to read.</param>
  /// <returns>An Encoding object reflecting the discovered encoding of the data, or null.</returns>
  private static Encoding GetTextEncoding (byte[] bytes, int offset = 0, int? length = null)
  {
    if (bytes == null)
      throw new ArgumentNullException ("bytes");

    // Defaults to the rest of the array after offset.
    length = length ?? (bytes.Length - offset);

    if (offset < 0 || offset > bytes.Length)
      throw new ArgumentOutOfRangeException ("offset", "Offset is out of range.");

    if (length < 0 || length > bytes.Length)
      throw new ArgumentOutOfRangeException ("length", "Length is out of range.");

    if (offset + length > bytes.Length)
      throw new ArgumentOutOfRangeException ("offset", "The specified range is outside of the specified buffer.");

    // Byte order marks are checked first, at the start of the range.
    if (length >= 4)
    {
      // We're going to test some bytes now, so we need at least 4....
      var b1 = bytes[offset];
      var b2 = bytes[offset + 1];
      var b3 = bytes[offset + 2];
      var b4 = bytes[offset + 3];

      if (b1 == 0x2b && b2 == 0x2f && b3 == 0x76 && (b4 == 0x38 || b4 == 0x39 || b4 == 0x2b || b4 == 0x2f))
        return Encoding.UTF7;

      if (b1 == 0xff && b2 == 0xfe && b3 == 0x00 && b4 == 0x00)
        return Encoding.UTF32;

      if (b1 == 0 && b2 == 0 && b3 == 0xfe && b4 == 0xff)
        throw new NotSupportedException ("The byte order mark specifies UTF-32 in big endian order, which is not supported by .NET.");

    } 
    // The two- and three-byte marks are checked on any range of three bytes or more.
    if (length >= 3) 
    {
      // We still can indirectly disambiguate Unicode by looking for a Byte Order Mark....
      var b1 = bytes[offset];
      var b2 = bytes[offset + 1];
      var b3 = bytes[offset + 2];

      if (b1 == 0xff && b2 == 0xfe)
        return Encoding.Unicode;

      if (b1 == 0xfe && b2 == 0xff)
        return Encoding.BigEndianUnicode;
      
      if (b1 == 0xef && b2 == 0xbb && b3 == 0xbf)
        return Encoding.UTF8;
    }

    // We still can indirectly disambiguate Unicode by finding a NULL at the
    // beginning, or after the first byte, if we have at least two bytes....
    if (length > 1)
    {
      // Begins with an ASCII '<', so assume UTF-8 or Unicode
      if (bytes[offset] == '<')
      {
        if (bytes[offset + 1] == 0) 
          return Encoding.Unicode;
        else 
          return Encoding.UTF8;
      // Begins with a NULL and has '<'. 
      } 
      else if ((bytes[offset] == 0) && bytes[offset + 1] == '<')
      {
        return Encoding.BigEndianUnicode;
      }
    }
      
    // The range is valid UTF-8....
    if (IsUtf8 (bytes, offset, length))
      return Encoding.UTF8;

    // Null means no encoding could be told apart.
    return null;
  }
}

}
