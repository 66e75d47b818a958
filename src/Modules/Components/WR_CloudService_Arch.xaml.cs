/*
 * Runs architecture renders through the shared WR_CloudJobPanel job flow and lets skills set the
 * engine, the example and the input image from outside the panel. doGen serialises the form before
 * the file entry is added, so renderConfig holds only prompt, mode, engine and example type.
 * exportRenderConfig writes that last form beside a saved image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using AIDesktopTools.Server;
using Newtonsoft.Json;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The architecture toolset: a building screenshot goes to the architecture 3D render service
    /// with the prompt, the chosen example and the render engine.
    /// </summary>
    public partial class WR_CloudService_Arch : WR_CloudJobPanel
    {
        private readonly Arch3DDetailsAPI arch3DDetailsAPI = new Arch3DDetailsAPI();
        private string renderEngine = "interior_pro";
        private string exampleName = "ArchDesign";
        /// <summary>
        /// Stays empty until the first doGen, so an export before any run writes an empty .ini
        /// file.
        /// </summary>
        private string renderConfig = "";

        public WR_CloudService_Arch() : base("Cloud_Render3DPromptHint")
        {
            InitializeComponent();
        }

        public void ApplySkillRenderEngine(string renderEngine)
        {
            this.renderEngine = renderEngine;
        }

        public void SetCloudExample(string exampleName)
        {
            this.exampleName = exampleName;
        }

        public bool ApplySkillInputImage(string imagePath, bool showPreview = true)
        {
            // A missing file is refused and leaves the current image as it was.
            if (!File.Exists(imagePath))
            {
                return false;
            }
            constraint_image = imagePath;
            if (showPreview)
            {
                showUploadPreview(true);
            }
            return true;
        }

        public bool ClearSkillInputImage()
        {
            // This reports whether a path was set, not whether the file still exists;
            // showUploadPreview(false) then clears it.
            bool hadImage = !string.IsNullOrEmpty(constraint_image);
            showUploadPreview(false);
            return hadImage;
        }

        public void exportRenderConfig(string config_path)
        {
            File.WriteAllText(config_path + ".ini", renderConfig);
        }

        public bool doGen(Action action = null)
        {
            var form = new Dictionary<string, object>
            {
                { "prompt", UserPrompt() },
                { "mode", Arch3DDetailsAPI.MODE_FLUX_20 },
                { "engine", renderEngine },
                { "example_type", exampleName }
            };
            renderConfig = JsonConvert.SerializeObject(form);
            form["_FILE_"] = new Dictionary<string, object> { { "image", constraint_image } };
            arch3DDetailsAPI.ResetQueryCount();
            return Run(action, form, arch3DDetailsAPI.Predictions, arch3DDetailsAPI.Query, WindowRender.ExtractTextToImageOutputUrl, arch3DDetailsAPI.DownloadImg);
        }

        private void TBL_Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Back asks the window to leave the architecture render view.
            windowRender.ShowAICloudRenderArch(false);
        }
    }
}
