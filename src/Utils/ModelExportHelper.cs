using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// Saves the model shown in a viewer page as OBJ with its MTL file and texture images beside it.
    /// </summary>
    public static class ModelExportHelper
    {
        /// <summary>
        /// Names every material, exports the page's model with three.js's OBJ exporter (put into
        /// the page when it lacks one) and reads each material's colour, opacity and texture.
        /// </summary>
        private const string ExportScript = @"(function(){
if(!window.model||!THREE.OBJExporter)return null;
var mats={},n=0;
model.traverse(function(o){if(!o.isMesh)return;[].concat(o.material).forEach(function(m){if(!m)return;if(!m.name||(mats[m.name]&&mats[m.name].ref!==m))m.name='material_'+(++n);if(mats[m.name])return;
var e={ref:m,name:m.name,color:m.color?[m.color.r,m.color.g,m.color.b]:[1,1,1],opacity:m.opacity};
if(m.map&&m.map.image&&m.map.image.width){var c=document.createElement('canvas');c.width=m.map.image.width;c.height=m.map.image.height;c.getContext('2d').drawImage(m.map.image,0,0);e.map=c.toDataURL('image/png');}
mats[m.name]=e;});});
var list=Object.keys(mats).map(function(k){var e=mats[k];delete e.ref;return e;});
return JSON.stringify({obj:new THREE.OBJExporter().parse(model),materials:list});})()";

        public static async Task<bool> ExportObjBundleAsync(ChromiumWebBrowser browser, string objPath)
        {
            if (browser == null || string.IsNullOrWhiteSpace(objPath))
            {
                return false;
            }

            // The exporter is injected only when the page lacks it; the result of this call is not
            // checked.
            await browser.EvaluateScriptAsync("if(!THREE.OBJExporter){" + ThreeJsHelper.ReadScript("OBJExporter.js") + "}");
            // The script returns null when the page has no model or no exporter. That is not a
            // string, so the export reports false.
            JavascriptResponse response = await browser.EvaluateScriptAsync(ExportScript);
            if (!response.Success || !(response.Result is string json))
            {
                return false;
            }

            JObject export = JObject.Parse(json);
            // The full path is resolved first, so a bare file name lands in the current directory.
            string directory = Path.GetDirectoryName(Path.GetFullPath(objPath));
            string name = Path.GetFileNameWithoutExtension(objPath);
            var mtl = new StringBuilder();
            // The script renames duplicate or empty material names to material_N, so names here
            // are unique and can go into texture file names.
            foreach (JObject material in export["materials"])
            {
                var color = (JArray)material["color"];
                mtl.AppendLine("newmtl " + material.Value<string>("name"));
                // Invariant formatting keeps '.' as the decimal mark whatever the culture, e.g.
                // "Kd 1 0.5 0", never "0,5".
                mtl.AppendLine(FormattableString.Invariant($"Kd {(double)color[0]} {(double)color[1]} {(double)color[2]}"));
                // A missing opacity is written as fully opaque, "d 1".
                mtl.AppendLine(FormattableString.Invariant($"d {material.Value<double?>("opacity") ?? 1}"));
                string map = material.Value<string>("map");
                if (!string.IsNullOrEmpty(map))
                {
                    string textureName = name + "_" + material.Value<string>("name") + ".png";
                    // The map is a PNG data URL, and the base64 payload follows the first comma.
                    // The texture is saved as <obj name>_<material>.png, replacing any file of
                    // that name.
                    File.WriteAllBytes(Path.Combine(directory, textureName), Convert.FromBase64String(map.Substring(map.IndexOf(',') + 1)));
                    mtl.AppendLine("map_Kd " + textureName);
                }
            }
            // The OBJ refers to the MTL by bare file name, so the two must stay in the same
            // folder.
            File.WriteAllText(Path.Combine(directory, name + ".mtl"), mtl.ToString());
            File.WriteAllText(objPath, "mtllib " + name + ".mtl\n" + export.Value<string>("obj"));
            return true;
        }
    }
}
