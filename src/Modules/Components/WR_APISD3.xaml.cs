using System.IO;
using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Settings for the Stability AI SD3 action: the user's key, the image to transform and its
    /// strength; the prompts come from the window.
    /// </summary>
    public partial class WR_APISD3 : UserControl
    {
        private WindowRender windowRender;
        private string uploadFile = "";
        private string renderConfig = "";

        public WR_APISD3()
        {
            InitializeComponent();
        }

        public void doInit(WindowRender windowRender)
        {
            this.windowRender = windowRender;
        }

        public string getUploadFile()
        {
            return uploadFile;
        }

        private void Btn_SelectImage_Click(object sender, RoutedEventArgs e)
        {
            FileUtils.OpenFileSelect((isOk, path) =>
            {
                if (isOk)
                {
                    uploadFile = path;
                    Img_Upload.Source = ImageUtils.getImageSource(path);
                }
            }, "*.jpg;*.png;*.jpeg|*.jpg;*.png;*.jpeg");
        }

        /// <summary>
        /// Fills the SD3 image-to-image form; false, with a message, while the key or the image is
        /// missing.
        /// </summary>
        public bool buildRequestForm(ref JObject reqData)
        {
            if (string.IsNullOrWhiteSpace(PB_Key.Password) || !File.Exists(uploadFile))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("Edit_PleaseSelectImage") + " / " + LanguageManager.GetString("Render_ApiKey"), this);
                return false;
            }
            reqData["prompt"] = windowRender.TB_PosText.Text;
            reqData["negative_prompt"] = windowRender.TB_NegText.Text;
            reqData["mode"] = "image-to-image";
            reqData["strength"] = SL_Strength.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            reqData["output_format"] = "png";
            renderConfig = reqData.ToString();
            reqData["key"] = PB_Key.Password;
            reqData["_FILE_"] = new JObject { ["image"] = uploadFile };
            return true;
        }

        /// <summary>
        /// The history's description of an SD3 render, read from the form saved beside it.
        /// </summary>
        public static string buildLargeImgDesc(JSONParser jTool)
        {
            return "Prompt: " + jTool.GetString("prompt") + "\n"
                + "Negative prompt: " + jTool.GetString("negative_prompt") + "\n"
                + "Strength: " + jTool.GetString("strength");
        }

        public void exportRenderConfig(string config_path)
        {
            File.WriteAllText(config_path + ".ini", renderConfig);
        }
    }
}
