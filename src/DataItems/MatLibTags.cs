/*
 * Names of material library categories as string constants.
 */
namespace AIDesktopTools.DataItems
{
    public class MatLibTags
    {
        public const string T_Prompts = "Prompts";
        public const string T_2DImage = "2DImage";
        public const string T_3DModel = "3DModel";
        public const string T_ComfyUI = "ComfyUI";
        public const string T_Grasshopper = "Grasshopper";

        /// <summary>
        /// Returns a new array each call, in the order Prompts, ComfyUI, Grasshopper, 3DModel;
        /// T_2DImage is not included.
        /// </summary>
        public static string[] getTags()
        {
            return new string[] { T_Prompts, T_ComfyUI, T_Grasshopper, T_3DModel };
        }
    }
}
