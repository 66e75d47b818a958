/*
 * Two helpers: one saves the picture shown in a WPF Image control into the render folder, and one
 * unwraps the JSON held in a response's msg field into a new ResponseData.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.DBTables;
using AIDesktopTools.Utils;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.CodeDom;
using System.Windows;
using System.Windows.Forms;

namespace AIDesktopTools.Server
{
    /// <summary>
    /// 保存API基类
    /// </summary>
    public class APIBase
    {
        /// <summary>
        /// The file name is GenModel, an underscore, then a generated .png name. It returns the
        /// full path on success, or null if the control's image could not be saved.
        /// </summary>
        public static string saveRenderCache(System.Windows.Controls.Image Img_CapImgPreview)
        {
            string fileName = Config.get().GenModel + "_" + FileUtils.genImageName(".png", "", "");
            string savePath = Config.get().RenderImgPath + @"\" + fileName;
            if (ImageUtils.saveImageFromImageControl(Img_CapImgPreview, savePath))
            {
                return savePath;
            }
            return null;
        }
            
        /// <summary>
        /// The msg field holds a JSON string. It is parsed into a fresh object, RawData becomes
        /// that inner string, and the error flag is copied from the outer response.
        /// </summary>
        public ResponseData GetMsgData(ResponseData resp)
        {
            ResponseData data = new ResponseData();
            string rawMsgStr = resp.GetJSONString("msg");
            data.ParseJSON(rawMsgStr);
            data.RawData = rawMsgStr;
            data.isError = resp.isError;
            return data;
        }

    }
} 
