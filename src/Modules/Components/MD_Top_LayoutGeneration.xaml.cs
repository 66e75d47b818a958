/*
 * Sends the module's selected floor-plan file and the mid-right bar's style to the layout
 * generation API. It polls the created task for an output url, downloads the result into the image
 * cache and shows it against the plan. The shared upload control does the image picking, and the
 * module keeps the chosen file in selected_upfile. Every failure ends in handleGenError, which
 * resets the run button and progress and shows a message. Only a result the comparison view
 * accepts is added to the edit history.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using AIDesktopTools.Server;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Layout generation: the floor plan picked in the top panel is sent with the style chosen in
    /// the mid-right bar; the generated layout is shown against the plan and kept in the edit
    /// history.
    /// </summary>
    public partial class MD_Top_LayoutGeneration : UserControl
    {
        private MoreDetail moreDetail;
        /// <summary>
        /// Created once by the first doInit, so later doInit calls keep the same instance and its
        /// polling state.
        /// </summary>
        public LayoutGenerationAPI layoutGenAPI;

        public MD_Top_LayoutGeneration()
        {
            InitializeComponent();
        }

        public void doInit(MoreDetail moreDetail)
        {
            this.moreDetail = moreDetail;
            C_Upload.doInit(moreDetail);
            if (layoutGenAPI == null)
            {
                layoutGenAPI = new LayoutGenerationAPI();
            }
        }

        public void renGenToTop(string img_file)
        {
            C_Upload.renGenToTop(img_file);
        }

        /// <summary>
        /// The module has checked that its input file exists and set the run state.
        /// </summary>
        public void doGen()
        {
            string input = moreDetail.selected_upfile;
            // Falls back to "Line Drawing" when the mid-right bar is absent or returns no style.
            string style = moreDetail.C_MD_MidRight_LayoutGeneration?.GetSelectedStyle() ?? "Line Drawing";
            // A single plan image goes in under the input_image file field.
            var data = new Dictionary<string, object>
            {
                ["_FILE_"] = new Dictionary<string, object> { ["input_image"] = input },
                ["style"] = style
            };
            moreDetail.C_MD_MoreDetail?.startProgressTimer(360);
            // Polling is counted from zero for each run.
            layoutGenAPI.resetQueryCount();
            layoutGenAPI.predictions(data, resp =>
            {
                // A missing task id is treated like an error response, with a generic task
                // message.
                string id = resp.IsError() ? "" : resp.GetString("msg.id");
                if (string.IsNullOrEmpty(id))
                {
                    handleGenError(resp.IsError() ? resp.GetErrorInfo() : LanguageManager.GetString("Cloud_TaskError"));
                    return;
                }
                layoutGenAPI.query(id, queryResp =>
                {
                    string url = queryResp.IsError() ? "" : queryResp.GetString("msg.output");
                    if (string.IsNullOrEmpty(url))
                    {
                        // Unlike the create step, a poll error shows the API's own error text; an
                        // empty output url gets a generic message.
                        handleGenError(queryResp.IsError() ? queryResp.GetErrorInfo() : LanguageManager.GetString("Cloud_NoImageGenerated"));
                        return;
                    }
                    string dir = Path.Combine(SysUtils.GetAppRootPath(), "cache", "images");
                    FileUtils.CreateDirectory(dir);
                    // Each result is saved under a new 16-digit random name as a .jpg in the
                    // shared cache folder.
                    string file_path = Path.Combine(dir, ComUtils.GenRandNumString(16) + ".jpg");
                    // The download result is handled on the UI thread, because it updates the view
                    // and the button.
                    layoutGenAPI.downloadImg(url, file_path, downResp => SysUtils.RunOnMain(() =>
                    {
                        if (downResp.IsError())
                        {
                            handleGenError(LanguageManager.GetString("Cloud_DownloadFailed"));
                            return;
                        }
                        // The run state is reset before the comparison, so it ends even if the
                        // view rejects the file.
                        moreDetail.Update_Btn_Run_Status(false);
                        moreDetail.C_MD_MoreDetail?.stopProgress();
                        // The "== true" check also covers a missing result view, in which case
                        // nothing is recorded.
                        if (moreDetail.C_MD_MoreDetail?.setCompareImages(input, file_path, this) == true)
                        {
                            EditHistoryStore.AddHistory(input, file_path, style, "LayoutGenerationAPI", "Layout Generation");
                        }
                    }));
                });
            });
        }

        private void handleGenError(string msg)
        {
            // All error handling is marshalled to the UI thread, since callers may be API
            // callbacks.
            SysUtils.RunOnMain(() =>
            {
                moreDetail.Update_Btn_Run_Status(false);
                moreDetail.C_MD_MoreDetail?.stopProgress();
                MessageBoxUtils.Error(msg);
            });
        }
    }
}
