using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.Utils;
using Newtonsoft.Json;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// The window render's main panel: the SD web UI's txt2img and ControlNet settings, or, after
    /// switchWindows, the window capture panel. A template is {"sdwebui": {"txt2img": {field: value}}}.
    /// </summary>
    public partial class WR_MainPanel : UserControl
    {
        private WindowRender windowRender;
        private string paramMode = "pro";

        public WR_Windows C_WR_Windows { get; set; }
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> curConfigdata = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>();

        public WR_MainPanel()
        {
            InitializeComponent();
            string placeholder = LanguageManager.CurrentLanguage == "en-US" ? "Please connect backend first" : "请先连接后台";
            CB_Module.ItemsSource = new List<string> { placeholder };
            CB_Module.SelectedIndex = 0;
        }

        public void doInit(WindowRender windowRender)
        {
            this.windowRender = windowRender;
        }

        /// <summary>
        /// Shows the window capture panel in place of the web UI settings, and hands it to the window.
        /// </summary>
        public void switchWindows()
        {
            if (C_WR_Windows == null)
            {
                C_WR_Windows = new WR_Windows();
                C_WR_Windows.doInit(windowRender);
                CC_Windows.Content = C_WR_Windows;
            }
            windowRender.C_WR_Windows = C_WR_Windows;
            CC_Windows.Visibility = Visibility.Visible;
            SP_SDParams.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Inside skills the host shows its own title.
        /// </summary>
        public void ApplySkillsHostAppearance()
        {
            TBL_Title.Visibility = Visibility.Collapsed;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            LoadControlNetLists();
        }

        /// <summary>
        /// The ControlNet lists come from the web UI once it answers: when the panel loads, or when the
        /// connection made by Boot reports connected (from any thread).
        /// </summary>
        public void LoadControlNetLists()
        {
            SysUtils.RunOnMain(() =>
            {
                if (windowRender?.mainWindow?.sdWebUIServer?.isConnected != true || CB_Model.Items.Count > 0)
                {
                    return;
                }
                HttpUtils http = new HttpUtils(Config.get().SDWebUIAddress);
                http.Get("/controlnet/module_list", resp => FillList(CB_Module, resp.GetArray("module_list")));
                http.Get("/controlnet/model_list", resp => FillList(CB_Model, resp.GetArray("model_list")));
            });
        }

        private static void FillList(ComboBox comboBox, Newtonsoft.Json.Linq.JArray items)
        {
            if (items != null && items.Count > 0)
            {
                comboBox.ItemsSource = items.Select(x => x.ToString()).ToList();
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The history's description of a local SD render, read from its saved settings ("extra").
        /// </summary>
        public static string buildLargeImgDesc(JSONParser jTool)
        {
            return "Model: " + jTool.GetString("extra.model") + "\n"
                + "Prompt: " + jTool.GetString("extra.prompt") + "\n"
                + "Negative prompt: " + jTool.GetString("extra.negative_prompt") + "\n"
                + "Steps: " + jTool.GetString("extra.steps") + ", CFG: " + jTool.GetString("extra.cfg_scale")
                + ", Size: " + jTool.GetString("extra.width") + "x" + jTool.GetString("extra.height");
        }

        public Dictionary<string, string> getConfig()
        {
            return new Dictionary<string, string>
            {
                { "param_mode", paramMode },
                { "module", CB_Module.SelectedItem?.ToString() ?? "" },
                { "model", CB_Model.SelectedItem?.ToString() ?? "" },
                { "prompt", windowRender.TB_PosText.Text },
                { "negative_prompt", windowRender.TB_NegText.Text },
                { "steps", TB_Steps.Text },
                { "width", TB_Width.Text },
                { "height", TB_Height.Text },
                { "cfg_scale", TB_CfgScale.Text }
            };
        }

        /// <summary>
        /// Loads a template into the panel; false when the file is not one.
        /// </summary>
        public bool update_params(string configFile)
        {
            try
            {
                curConfigdata = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, Dictionary<string, string>>>>(File.ReadAllText(configFile));
                Dictionary<string, string> values = curConfigdata["sdwebui"]["txt2img"];
                paramMode = values.TryGetValue("param_mode", out string mode) ? mode : "pro";
                foreach (var field in new Dictionary<string, TextBox> { { "steps", TB_Steps }, { "width", TB_Width }, { "height", TB_Height }, { "cfg_scale", TB_CfgScale } })
                {
                    if (values.TryGetValue(field.Key, out string value))
                    {
                        field.Value.Text = value;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the settings beside the saved image as a template that update_params reads back.
        /// </summary>
        public void exportRenderConfig(string targetPath)
        {
            var template = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
            {
                { "sdwebui", new Dictionary<string, Dictionary<string, string>> { { "txt2img", getConfig() } } }
            };
            File.WriteAllText(targetPath + ".json", JsonConvert.SerializeObject(template, Formatting.Indented));
        }
    }
}
