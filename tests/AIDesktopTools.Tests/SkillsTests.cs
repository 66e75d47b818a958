/*
 * Checks the lookup tables behind skills: which hosted module and target each skill action maps
 * to, which actions are not hosted, and the default image counts per input mode and action.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Services;
using Xunit;

namespace AIDesktopTools.Tests;

public class SkillsTests
{
    [Fact]
    public void SkillActionsRouteToTheirHostedModule()
    {
        // Each route is a (module, target) pair; several actions share WindowRender with different
        // targets, and Img2Desc has an empty target.
        Assert.Equal(("WindowRender", "windowcap"), SkillRouter.GetRoute("WindowCapRender"));
        Assert.Equal(("WindowRender", "Render3DDetailed"), SkillRouter.GetRoute("3Ddetailedrender"));
        Assert.Equal(("WindowRender", "architecture"), SkillRouter.GetRoute("ArchAerialRender"));
        Assert.Equal(("MoreDetail", "NanoBananaV1API"), SkillRouter.GetRoute("nanobanana"));
        Assert.Equal(("MoreDetail", "MD_Top_InteriorStyleTransfer"), SkillRouter.GetRoute("FengGeZhuanHuan"));
        Assert.Equal(("Img2Desc", ""), SkillRouter.GetRoute("Img2Desc"));
        Assert.False(SkillRouter.IsHostedAction("Trellis-3D"));
        Assert.False(SkillRouter.IsHostedAction(null));
    }

    [Fact]
    public void SkillImageLimitsFollowInputModeAndAction()
    {
        Assert.Equal(2, SkillDescriptor.GetDefaultMinImages(SkillInputMode.ReferencePair));
        Assert.Equal(0, SkillDescriptor.GetDefaultMinImages(SkillInputMode.CaptureFirst));
        // The maximum depends on the action as well as the mode: nanobanana takes 4, MaoPi 2,
        // AIText2Image none.
        Assert.Equal(4, SkillDescriptor.GetDefaultMaxImages("nanobanana", SkillInputMode.PromptFirst));
        Assert.Equal(2, SkillDescriptor.GetDefaultMaxImages("MaoPi", SkillInputMode.UploadFirst));
        Assert.Equal(0, SkillDescriptor.GetDefaultMaxImages("AIText2Image", SkillInputMode.PromptFirst));
    }
}
