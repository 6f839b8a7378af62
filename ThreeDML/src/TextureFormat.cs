/*
 * Texture encodings, JPEG or DDS, with explicit values 1 and 2.
 */
namespace ThreeDML;

public enum TextureFormat
{
    Jpeg = 1,
    Dds = 2
}
