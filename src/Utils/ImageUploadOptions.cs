/*
 * Enums choosing the upload file format and long-side scaling rule.
 */
namespace AIDesktopTools.Utils;

public enum ImageUploadFileFormat
{
    Jpeg,
    Png,
    PreserveJpegOrPng,
    PreserveSourceWhenPossible
}

public enum ImageUploadScaleMode
{
    MaximumLongSide,
    TargetLongSide
}
