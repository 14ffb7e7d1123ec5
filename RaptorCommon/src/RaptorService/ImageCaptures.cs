/*
 * Declares the image-capture kinds and the prefix and suffix amble kinds.
 */
namespace RaptorService
{
    public enum ImageCaptureType
    {
        DecodeImage ,
        NoDecodeImage,
        SpecifiedFrame
    }

    public enum AmbleTypes
    {
        Prefix,
        Suffix1,
        Suffix2,
    }
}
