/*
 * Client for a furniture-removal job on the runpod backend. roomFurnRemove submits the form, Query
 * polls by task id at its own endpoint, and downloadImg saves a result. Every response is passed
 * to the caller unchanged.
 */
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using System.Collections.Generic;
using static AIDesktopTools.Utils.HttpUtils;

namespace AIDesktopTools.Server
{
    public class RoomFurnRemoveAPI
    {
        private const string API_BASE = "https://render-service.example/api/runpod";
        private HttpUtils httpUtils;
        private const string callback_url = "";

        public RoomFurnRemoveAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
        }

        public void roomFurnRemove(Dictionary<string, object> form_data,  ResponseEvent responseEvent = null)
        {
            // Adds an upload-policy entry to the caller's own dictionary before the form is
            // posted. The entry maps the "input_image" field to EditPng1024.
            form_data["_IMAGE_POLICIES_"] = new Dictionary<string, ImageUploadPolicy>
            {
                { "input_image", ImageUploadPolicies.EditPng1024 }
            };
            httpUtils.PostForm("/room_furn_remove", form_data, responseEvent);
        }

        public void Query(string task_id, ResponseEvent responseEvent = null)
        {
            
            var form = new Dictionary<string, string> { { "id", task_id } };
            httpUtils.Post("/room_furn_remove_query", form, responseEvent);
        }
        
        public void downloadImg(string url, string save_path, ResponseEvent responseEvent = null)
        {
            httpUtils.DownloadFile(url, save_path, responseEvent);
        }
    }
}
