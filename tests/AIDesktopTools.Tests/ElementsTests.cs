/*
 * Checks the non-WPF rules behind two controls: BoxList's cap of six numbered boxes and its hit
 * test, and CameraAngles' wrapping and clamping of angles and zoom.
 */
using AIDesktopTools.Elements;
using Xunit;

namespace AIDesktopTools.Tests;

// The controls themselves are WPF and don't run here: these are the rules they call.
public class ElementsTests
{
    [Fact]
    public void BoxListKeepsSixNumberedBoxes()
    {
        var list = new BoxList();
        for (int i = 0; i < 7; i++)
            Assert.Equal(i < 6, list.Add(new BoundingBoxData { X1 = i * 0.1, Y1 = 0, X2 = i * 0.1 + 0.05, Y2 = 0.5 }));
        Assert.Equal(6, list.Boxes.Count);

        // The point (0.12, 0.2) falls in the box spanning x 0.1 to 0.15, which is index 1.
        list.SelectedIndex = list.IndexAt(0.12, 0.2);
        Assert.True(list.RemoveSelected());
        Assert.False(list.RemoveSelected());
        // After the removal the ObjectIds run 1 to 5 again, and the box from x 0.2 moves into slot
        // 1.
        Assert.Equal(new[] { 1, 2, 3, 4, 5 }, list.Boxes.Select(b => b.ObjectId));
        Assert.Equal(0.2, list.Boxes[1].X1);
        Assert.Equal(-1, list.IndexAt(0.99, 0.99));
    }

    [Fact]
    public void CameraAnglesWrapAndClamp()
    {
        Assert.Equal(315, CameraAngles.WrapHorizontal(-45));
        Assert.Equal(10, CameraAngles.WrapHorizontal(370));
        Assert.Equal(90, CameraAngles.ClampVertical(120));
        Assert.Equal(10, CameraAngles.ClampZoom(12));
    }
}
