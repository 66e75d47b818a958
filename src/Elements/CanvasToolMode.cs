/*
 * Enumerates canvas interaction modes: selecting, drawing rectangles, or placing text.
 */
namespace AIDesktopTools.Elements;

public enum CanvasToolMode
{
    Select,
    DrawRect,
    PlaceText,
}
