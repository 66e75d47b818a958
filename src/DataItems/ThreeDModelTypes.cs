/*
 * String keys for 3D model types, each paired with a display title. HistoryModelItem matches the
 * keys by exact comparison to choose both the title and the preview image naming, so changing a
 * key value changes which entries match. Several titles equal their keys.
 */
namespace AIDesktopTools.DataItems
{
    public class ThreeDModelTypes
    {
        public const string RelicateMesh = "RelicateMesh";
        public const string RelicateMeshTitle = "3DMesh";
        public const string Tripo3D = "Tripo3D";
        public const string Tripo3DTitle = "Tripo3D";
        public const string StableFast3D = "StableFast3D";
        public const string StableFast3DTitle = "StableFast3D";
        public const string Runpod = "Runpod";
        public const string RunpodTitle = "Runpod";
        public const string SamBody = "SamBody";
        public const string SamBodyTitle = "SAM-Body";
        public const string FalTrellis = "FalTrellis";
        public const string FalTrellisTitle = "Trellis3D";
        public const string HunyuanTurbo = "HunyuanTurbo";
        public const string HunyuanTurboTitle = "Hunyuan 3D Turbo";
        public const string FalTrellisMulti = "FalTrellisMulti";
        public const string FalTrellisMultiTitle = "Trellis Multi-View";
        public const string MultiObjects = "MultiObjects";
        public const string MultiObjectsTitle = "Multi-Objects";
    }
}
