/*
 * Builds the form for one interior render and passes it, with the interior service's submit,
 * query, output-URL and download calls, to the base class's Run, which uploads, waits and shows
 * the result. Subclasses fix only the prompt hint and the example name through the constructor.
 * The render engine can be changed at any time and is read when doGen builds the form.
 */
using System;
using System.Collections.Generic;
using AIDesktopTools.Server;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// A panel that renders one screenshot on the interior 3D render service, with the prompt, the
    /// render engine's mode and the panel's example.
    /// </summary>
    public class WR_CST_InteriorRenderPanel : WR_CloudJobPanel
    {
        private readonly Interior3DDetailsAPI interior3DDetailsAPI = new Interior3DDetailsAPI();
        private readonly string exampleName;
        private string renderEngine = "interior_pro";

        protected WR_CST_InteriorRenderPanel(string promptHintKey, string exampleName) : base(promptHintKey)
        {
            this.exampleName = exampleName;
        }

        public void ApplySkillRenderEngine(string renderEngine)
        {
            this.renderEngine = renderEngine;
        }

        public bool doGen(Action action = null)
        {
            // The engine is converted to the service's mode on each doGen, so an engine applied by
            // a skill takes effect on the next run.
            var form = new Dictionary<string, object>
            {
                { "prompt", UserPrompt() },
                { "mode", Interior3DDetailsAPI.ConvertRenderModeToFluxMode(renderEngine) },
                { "example_type", exampleName },
                { "_FILE_", new Dictionary<string, object> { { "constraint_img", constraint_image } } }
            };
            interior3DDetailsAPI.ResetQueryCount();
            return Run(action, form, interior3DDetailsAPI.Predictions, interior3DDetailsAPI.Query, WindowRender.ExtractTextToImageOutputUrl, interior3DDetailsAPI.DownloadImg);
        }
    }
}
