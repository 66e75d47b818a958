using CefSharp;
using CefSharp.Wpf;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace AIDesktopTools.Utils
{
    /// <summary>
    /// The shared parts of the 3D viewer pages: three.js inlined from the web folder beside the
    /// program, a render loop that C# can pause, the plain GLB and assembly viewer page, and the
    /// calls that hand a model to a loaded page. Local models reach a page as data URLs.
    /// </summary>
    public static class ThreeJsHelper
    {
        private static readonly ConcurrentDictionary<string, string> scripts = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// A script from the web folder, read once; a missing file gives an empty script.
        /// </summary>
        internal static string ReadScript(string fileName)
        {
            return scripts.GetOrAdd(fileName, name =>
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", name);
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            });
        }

        /// <summary>
        /// three.js with its orbit controls and GLTF loader, each in a script tag, and the
        /// exporters when asked for.
        /// </summary>
        public static string GetInlineScripts(bool includeGltfExporter, bool includeObjExporter)
        {
            var names = new List<string> { "three.min.js", "OrbitControls.js", "GLTFLoader.js" };
            if (includeGltfExporter)
            {
                names.Add("GLTFExporter.js");
            }
            if (includeObjExporter)
            {
                names.Add("OBJExporter.js");
            }
            return string.Concat(names.Select(name => "<script>" + ReadScript(name) + "</script>"));
        }

        /// <summary>
        /// Goes inside the page's init, before its animate: the page's loop draws at most about 30
        /// frames a second, and C# pauses and resumes it through the two window functions.
        /// </summary>
        public static string GetRenderLoopControlScript()
        {
            return "window.__dtRenderActive=true;window.__dtAnimationFrame=0;window.__dtLastFrame=0;"
                + "window.__dtShouldRender=function(t){if(t===undefined||t-__dtLastFrame>=33){__dtLastFrame=t||0;return true;}return false;};"
                + "window.__dtPauseRendering=function(){__dtRenderActive=false;cancelAnimationFrame(__dtAnimationFrame);};"
                + "window.__dtResumeRendering=function(){if(__dtRenderActive)return;__dtRenderActive=true;__dtAnimationFrame=requestAnimationFrame(animate);};";
        }

        /// <summary>
        /// The local file first (as a data URL), then the remote URL; false when there is neither.
        /// </summary>
        public static bool TryGetModelUrl(string localPath, string remoteUrl, out string primaryUrl, out string[] fallbackUrls)
        {
            var urls = new List<string>();
            if (!string.IsNullOrWhiteSpace(localPath) && File.Exists(localPath))
            {
                urls.Add("data:model/gltf-binary;base64," + Convert.ToBase64String(File.ReadAllBytes(localPath)));
            }
            if (!string.IsNullOrWhiteSpace(remoteUrl))
            {
                urls.Add(remoteUrl);
            }
            primaryUrl = urls.FirstOrDefault();
            fallbackUrls = urls.Skip(1).ToArray();
            return primaryUrl != null;
        }

        /// <summary>
        /// The model's URLs as a JavaScript array literal for a page's fallback argument, or null.
        /// </summary>
        public static string GetModelFallbackArgument(string localPath, string remoteUrl = null)
        {
            return TryGetModelUrl(localPath, remoteUrl, out string primaryUrl, out string[] fallbackUrls)
                ? JsonConvert.SerializeObject(new[] { primaryUrl }.Concat(fallbackUrls))
                : "null";
        }

        /// <summary>
        /// Hands the model to the page's load_model; false when the browser or the model is missing.
        /// </summary>
        public static bool TryLoadModel(ChromiumWebBrowser browser, string localPath, string remoteUrl, bool isExport)
        {
            if (browser == null || !TryGetModelUrl(localPath, remoteUrl, out string primaryUrl, out string[] fallbackUrls))
            {
                return false;
            }
            browser.ExecuteScriptAsync(LoadModelScript(primaryUrl, fallbackUrls, isExport));
            return true;
        }

        /// <summary>
        /// Reads the file off the UI thread, then hands it to the page on the caller's thread.
        /// </summary>
        public static async Task<bool> TryLoadLocalModelAsync(ChromiumWebBrowser browser, string modelPath, bool isExport, CancellationToken cancellationToken)
        {
            if (browser == null)
            {
                return false;
            }
            string script = await Task.Run(() => TryGetModelUrl(modelPath, null, out string primaryUrl, out string[] fallbackUrls)
                ? LoadModelScript(primaryUrl, fallbackUrls, isExport)
                : null, cancellationToken).ConfigureAwait(true);
            cancellationToken.ThrowIfCancellationRequested();
            if (script == null)
            {
                return false;
            }
            browser.ExecuteScriptAsync(script);
            return true;
        }

        private static string LoadModelScript(string primaryUrl, string[] fallbackUrls, bool isExport)
        {
            return "load_model(" + JsonConvert.SerializeObject(primaryUrl) + "," + (isExport ? "true" : "false") + ","
                + JsonConvert.SerializeObject(fallbackUrls) + ")";
        }

        public static void PauseBrowserRendering(ChromiumWebBrowser browser)
        {
            RunPageScript(browser, "window.__dtPauseRendering&&window.__dtPauseRendering()");
        }

        public static void ResumeBrowserRendering(ChromiumWebBrowser browser)
        {
            RunPageScript(browser, "window.__dtResumeRendering&&window.__dtResumeRendering()");
        }

        /// <summary>
        /// Stops the page's loop before the browser goes, so no frame is drawn into a closing view.
        /// </summary>
        public static void DisposeBrowser(ChromiumWebBrowser browser)
        {
            if (browser == null)
            {
                return;
            }
            PauseBrowserRendering(browser);
            browser.Dispose();
        }

        /// <summary>
        /// A browser whose page is not up yet refuses scripts; pausing or resuming it then is moot.
        /// </summary>
        private static void RunPageScript(ChromiumWebBrowser browser, string script)
        {
            if (browser == null)
            {
                return;
            }
            try
            {
                browser.ExecuteScriptAsync(script);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("3D viewer script not run: " + ex.Message);
            }
        }

        /// <summary>
        /// The plain viewer page: load_model(url, isExport, fallbackUrls) shows one GLB,
        /// load_multi_objects(data, fallbackUrls) places the parts of an assembly, resetView() fits
        /// the camera. The page posts model-ready or model-load-failed to the host.
        /// </summary>
        public static string GetBasicGlbViewerHtml(string waitingText, string loadingText, string loadFailedText, bool includeExporters)
        {
            return "<!DOCTYPE html><html><head><meta charset='UTF-8'><style>"
                + "*{margin:0;padding:0;box-sizing:border-box}body{width:100vw;height:100vh;overflow:hidden;background:#e9e9e9}#container{width:100%;height:100%}"
                + "#loading{position:absolute;top:50%;left:50%;transform:translate(-50%,-50%);color:#333;font-family:Arial;font-size:14px;text-align:center}"
                + ".spinner{width:40px;height:40px;margin:0 auto 10px;border:3px solid rgba(0,0,0,0.1);border-top-color:#4fc3f7;border-radius:50%;animation:spin 1s linear infinite}"
                + "@keyframes spin{to{transform:rotate(360deg)}}</style></head><body><div id='container'></div>"
                + "<div id='loading'><div class='spinner'></div><div>" + WebUtility.HtmlEncode(waitingText) + "</div></div>"
                + GetInlineScripts(includeExporters, includeExporters)
                + "<script>var scene,camera,renderer,controls,model;"
                + "var TEXT_LOADING=" + JsonConvert.SerializeObject(loadingText ?? string.Empty) + ",TEXT_FAILED=" + JsonConvert.SerializeObject(loadFailedText ?? string.Empty) + ";"
                + BasicViewerScript.Replace("__RENDER_LOOP__", GetRenderLoopControlScript())
                + "</script></body></html>";
        }

        private const string BasicViewerScript = @"
function showStatus(html){var l=document.getElementById('loading');l.innerHTML=html;l.style.display=html?'block':'none';}
function showLoading(){showStatus('<div class=spinner></div><div>'+TEXT_LOADING+'</div>');}
function post(msg){if(window.CefSharp&&CefSharp.PostMessage){CefSharp.PostMessage(msg);}}
function errText(e){return (e&&e.message)?e.message:(e&&e.target?('status '+e.target.status):String(e));}
function failed(e){console.error('Model load failed:',errText(e));showStatus('<div style=color:#ff6b6b>'+TEXT_FAILED+'</div><div style=""font-size:11px;color:#777;margin-top:6px"">'+errText(e)+'</div>');post('model-load-failed');}
function init(){
scene=new THREE.Scene();
camera=new THREE.PerspectiveCamera(45,window.innerWidth/window.innerHeight,0.1,1000);camera.position.set(2,2,5);
renderer=new THREE.WebGLRenderer({antialias:true,alpha:true});renderer.setSize(window.innerWidth,window.innerHeight);renderer.setPixelRatio(Math.min(window.devicePixelRatio||1,1.0));
document.getElementById('container').appendChild(renderer.domElement);
scene.add(new THREE.AmbientLight(0xffffff,2.0));scene.add(new THREE.HemisphereLight(0xffffff,0xffffff,1.5));
[[5,10,7.5,2.0],[-5,5,-5,1.5],[0,-5,5,1.2],[0,5,-10,1.0],[10,0,0,1.0],[-10,0,0,1.0]].forEach(function(p){var l=new THREE.DirectionalLight(0xffffff,p[3]);l.position.set(p[0],p[1],p[2]);scene.add(l);});
controls=new THREE.OrbitControls(camera,renderer.domElement);controls.enableDamping=true;
window.addEventListener('resize',function(){camera.aspect=window.innerWidth/window.innerHeight;camera.updateProjectionMatrix();renderer.setSize(window.innerWidth,window.innerHeight);});
__RENDER_LOOP__
function animate(t){if(!__dtRenderActive)return;__dtAnimationFrame=requestAnimationFrame(animate);if(!__dtShouldRender(t))return;controls.update();renderer.render(scene,camera);}animate();}
function resetView(){if(!model)return;var box=new THREE.Box3().setFromObject(model);if(!isFinite(box.min.x))return;var center=box.getCenter(new THREE.Vector3());var radius=box.getBoundingSphere(new THREE.Sphere()).radius||1;var dist=radius/Math.sin(camera.fov*Math.PI/360)*1.05;var dir=new THREE.Vector3(0.45,0.35,1).normalize();camera.position.copy(center).addScaledVector(dir,dist);camera.near=Math.max(dist/100,0.01);camera.far=Math.max(dist*100,1000);camera.updateProjectionMatrix();controls.target.copy(center);controls.update();}
function nextFallback(fallbackUrl,currentUrl){var list=Array.isArray(fallbackUrl)?fallbackUrl.slice():(fallbackUrl?[fallbackUrl]:[]);while(list.length){var next=list.shift();if(next&&next!==currentUrl)return{url:next,rest:list};}return null;}
function showModel(obj){if(model)scene.remove(model);model=obj;var box=new THREE.Box3().setFromObject(model);var size=box.getSize(new THREE.Vector3());var s=2/Math.max(size.x,size.y,size.z,1e-6);model.scale.multiplyScalar(s);model.position.sub(box.getCenter(new THREE.Vector3()).multiplyScalar(s));scene.add(model);resetView();showStatus('');post('model-ready');}
function loadGlb(urls){return new Promise(function(ok,fail){(function next(i){new THREE.GLTFLoader().load(urls[i],function(g){ok(g.scene);},null,function(e){if(i+1<urls.length){next(i+1);}else{fail(e);}});})(0);});}
function load_model(url,isExport,fallbackUrl){showLoading();loadGlb([url]).then(showModel,function(e){var fb=nextFallback(fallbackUrl,url);if(fb){load_model(fb.url,isExport,fb.rest);return;}failed(e);});}
function flat(v,n){var a=Array.isArray(v)&&Array.isArray(v[0])?v[0]:v;return Array.isArray(a)&&a.length>=n?a.map(Number):null;}
async function load_multi_objects(data,fallbackUrl){
showLoading();
var parts=data.individual_glbs||data.individualGlbs||[];var metas=[];(data.metadata||[]).forEach(function(m,k){if(m){var oi=Number(m.object_index);metas[isFinite(oi)?oi:k]=m;}});
var boxes=data.box_prompts||[];var imgW=data.img_w||0,imgH=data.img_h||0;
var useMeta=data.metadata_authoritative===true||data.metadataAuthoritative===true;var falCamera=data.translation_coordinate_system==='fal_camera';var baked=data.geometry_rotation_baked===true;
var root=new THREE.Group();
try{for(var i=0;i<parts.length;i++){
var item=typeof parts[i]==='string'?{url:parts[i]}:parts[i];if(!item||!item.url)continue;
var obj=await loadGlb([item.url].concat(item.fallback_urls||[]));
var idx=isFinite(Number(item.object_index))?Number(item.object_index):i;var m=metas[idx]||{};var t=flat(m.translation,3),s=flat(m.scale,3),r=flat(m.rotation,4);var b=boxes[idx];
if(useMeta&&t){if(falCamera)t=[t[0],-t[1],-t[2]];obj.position.set(t[0],t[1],t[2]);if(s)obj.scale.set(Math.abs(s[0]),Math.abs(s[1]),Math.abs(s[2]));if(r&&!baked)obj.quaternion.set(r[0],r[1],r[2],r[3]).normalize();}
else if(b&&imgW>0&&imgH>0){obj.position.set(((Number(b.x_min)+Number(b.x_max))/2/imgW-0.5)*8,0,((Number(b.y_min)+Number(b.y_max))/2/imgH-0.5)*8*imgH/imgW);}
else{obj.position.set(i*2,0,0);}
root.add(obj);}}catch(e){root=new THREE.Group();console.warn('Part failed:',errText(e));}
if(root.children.length){showModel(root);return;}
var fb=nextFallback(fallbackUrl,null);if(fb){load_model(fb.url,false,fb.rest);return;}failed('no parts');}
init();
";
    }
}
