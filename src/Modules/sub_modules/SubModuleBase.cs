/*
 * Base control for the small 3D modes, built in code as one grid holding a status text and a host
 * for the viewer. RunJob builds a run context from the current account, a fresh job id and a
 * rising observation version, then awaits the shared coordinator. It reports Running and then
 * Succeeded or Failed to the parent ThreeDModel. On success the model path goes into
 * cur_model_file, and reloadModel creates a Chromium browser once, loads the GLB viewer page and,
 * after each main-frame load, asks ThreeJsHelper to load that file. saveModel copies the file to a
 * chosen path; active and deactive resume and pause rendering, and stop disposes the browser so
 * the next reload makes a new one.
 */
using AIDesktopTools.Modules.ThreeDWorkspace;
using AIDesktopTools.Utils;
using CefSharp;
using CefSharp.Wpf;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace AIDesktopTools.Modules.sub_modules
{
    /// <summary>
    /// The small 3D mode components: a status line and a viewer for the mode's model. A mode of
    /// the registry runs its jobs through the shared coordinator; the model it makes, or a history
    /// item, is shown and can be saved as GLB.
    /// </summary>
    public class SubModuleBase : UserControl, IThreeDGenerationStatus
    {
        /// <summary>
        /// Null until doInit, and every use is null-checked.
        /// </summary>
        protected ThreeDModel parentWindow;
        /// <summary>
        /// The public field and IsGenerating read the same flag.
        /// </summary>
        public bool isGening = false;
        public bool IsGenerating => isGening;
        /// <summary>
        /// Empty until a run succeeds or a history item is loaded; File.Exists is false then, so
        /// reloadModel and saveModel stop early.
        /// </summary>
        protected string cur_model_file = "";
        /// <summary>
        /// Incremented once per run, so each context from this control carries a larger version
        /// than the one before.
        /// </summary>
        private int observationVersion;
        private readonly TextBlock TB_Status = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        private readonly Grid LoaderBrowser = new Grid();
        /// <summary>
        /// Created lazily in reloadModel and set back to null by stop.
        /// </summary>
        private ChromiumWebBrowser browser;

        public SubModuleBase()
        {
            var root = new Grid();
            root.Children.Add(TB_Status);
            // Added after TB_Status, so the viewer host draws above the status text.
            root.Children.Add(LoaderBrowser);
            Content = root;
            TB_Status.Text = LanguageManager.GetString("TDM_WaitingGen");
        }

        public void doInit(ThreeDModel threeDModel)
        {
            parentWindow = threeDModel;
        }

        /// <summary>
        /// Runs one job of the mode and shows its model; the shell hears Running, then Succeeded or
        /// Failed.
        /// </summary>
        internal async void RunJob(string modeId, IEnumerable<string> imagePaths, IThreeDModeRunner runner)
        {
            isGening = true;
            parentWindow?.NotifyRunStateChanged(modeId, ThreeDRunState.Running);
            TB_Status.Text = LanguageManager.GetString("TDM_Generating");
            ThreeDJobState job = null;
            try
            {
                // The job id is a new GUID in "N" form: 32 hex digits, no hyphens.
                var context = ThreeDRunContext.Create(
                    ThreeDAccountIdentity.GetCurrentAccountId(),
                    Guid.NewGuid().ToString("N"),
                    modeId,
                    new ThreeDInputSnapshot(imagePaths),
                    ++observationVersion,
                    ThreeDAccountIdentity.GetCurrentAuthenticationToken());
                // CancellationToken.None: a run cannot be cancelled from here.
                job = await ThreeDTaskServices.Coordinator.RunAsync(context, runner, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // An exception leaves job null, which the failure path below reports with the
                // unknown-error text.
                Trace.WriteLine("3D " + modeId + " run failed: " + ex.Message);
            }
            // Cleared on both paths before the outcome is reported.
            isGening = false;
            if (job != null && job.Status == ThreeDJobStatus.Succeeded && job.Result != null)
            {
                cur_model_file = job.Result.ViewerPayload.PrimaryModelPath;
                parentWindow?.NotifyRunStateChanged(modeId, ThreeDRunState.Succeeded);
                // Re-runs the history control's init with the parent.
                parentWindow?.C_TDM_GenHistory?.doInit(parentWindow);
                reloadModel();
                return;
            }
            // No model came out, so the status goes back to waiting.
            TB_Status.Text = LanguageManager.GetString("TDM_WaitingGen");
            parentWindow?.NotifyRunStateChanged(modeId, ThreeDRunState.Failed);
            MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_GenFailed")
                + (job == null || string.IsNullOrEmpty(job.Error) ? LanguageManager.GetString("ThreeD_Trellis_UnknownError") : job.Error), this);
        }

        /// <summary>
        /// Shows the current model, or the history item the shell holds when asked to.
        /// </summary>
        public void reloadModel(bool isLoadHistory = false)
        {
            // With no history item held, a history request keeps the current file.
            if (isLoadHistory && parentWindow?.historyModelItem != null)
            {
                cur_model_file = parentWindow.historyModelItem.FilePath;
            }
            if (!File.Exists(cur_model_file))
            {
                return;
            }

            CefSharpUtils.Init(this);
            if (browser == null)
            {
                browser = new ChromiumWebBrowser();
                // Registered only when the browser is created; it reads cur_model_file when the
                // frame finishes, so a later reload with a new file loads that file.
                browser.FrameLoadEnd += (s, e) =>
                {
                    if (e.Frame.IsMain)
                    {
                        // CefSharp raises FrameLoadEnd off the WPF dispatcher, so the model load
                        // is posted to it.
                        Dispatcher.BeginInvoke(new Action(() => ThreeJsHelper.TryLoadModel(browser, cur_model_file, null, true)));
                    }
                };
                LoaderBrowser.Children.Add(browser);
            }
            // Every call reloads the page under a fixed base address, which raises FrameLoadEnd
            // again and loads the model anew.
            browser.LoadHtml(ThreeJsHelper.GetBasicGlbViewerHtml(
                LanguageManager.GetString("ThreeD_Trellis_HtmlWaiting"),
                LanguageManager.GetString("ThreeD_Trellis_HtmlLoading"),
                LanguageManager.GetString("ThreeD_Trellis_HtmlLoadFailed"),
                false), "local://app/viewer/");
            // Once a model is being shown, the status text is hidden.
            TB_Status.Visibility = Visibility.Collapsed;
        }

        public void saveModel()
        {
            if (!File.Exists(cur_model_file))
            {
                MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_NeedGenFirst"), this);
                return;
            }
            // Captured so the copy uses the file current at click time, even if cur_model_file
            // changes before the dialog returns.
            string source = cur_model_file;
            // The filter and the default name both use the source's extension; the default name is
            // "model_" plus a yyyyMMdd_HHmmss timestamp.
            FileUtils.SaveFileSelect((isSelected, selectedFile) =>
            {
                if (!isSelected)
                {
                    return;
                }
                try
                {
                    // Overwrites an existing file at the chosen path.
                    File.Copy(source, selectedFile, true);
                    MessageBoxUtils.UCSuccess(LanguageManager.GetString("ThreeD_Trellis_SaveSuccess") + selectedFile, this);
                }
                catch (Exception ex)
                {
                    MessageBoxUtils.UCError(LanguageManager.GetString("ThreeD_Trellis_SaveFailed") + ex.Message, this);
                }
            }, "*" + Path.GetExtension(source) + "|*" + Path.GetExtension(source), "model_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + Path.GetExtension(source));
        }

        public void active()
        {
            // The browser is null before the first reload and after stop.
            ThreeJsHelper.ResumeBrowserRendering(browser);
        }

        public void deactive()
        {
            ThreeJsHelper.PauseBrowserRendering(browser);
        }

        public void stop()
        {
            ThreeJsHelper.DisposeBrowser(browser);
            LoaderBrowser.Children.Clear();
            // With the browser cleared, the next reloadModel creates a new one and registers its
            // load handler again.
            browser = null;
        }
    }
}
