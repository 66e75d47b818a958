/*
 * Builds chat requests for a local HTTP endpoint and fetches model lists from it. Chat loads the
 * stored history for a message from the chat history table and turns each entry into a
 * role/content object, adding base64 images when there are any. It posts the result as a streaming
 * request and hands the current ChatCancelEvent subscribers to that call. CancelChat goes through
 * the same HttpUtils instance, so it acts on whatever that instance is running.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using AIDesktopTools.DBTables;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    public class AIAssitAPI
    {
        // 事件代理委托
        public delegate bool ChatCancelEventHandler(object sender);
        
        // 事件定义
        public event ChatCancelEventHandler ChatCancelEvent;
        
        // 受保护的方法触发事件
        protected virtual bool OnChatCancelEventProcessed()
        {
            // Returns false when nothing is subscribed; with several subscribers a multicast
            // delegate returns only the last handler's result.
            return ChatCancelEvent?.Invoke(this) ?? false;
        }
        private HttpUtils httpUtils;
        private const string API_BASE = "http://127.0.0.1:11434/api";
        private ChatHistoryTable chatHistoryTable = new ChatHistoryTable();
        private ChatRoundTable chatRoundTable = new ChatRoundTable();
        public AIAssitAPI()
        {
            httpUtils = new HttpUtils(API_BASE);
            httpUtils.SetTimeout(300);
        }

        /// <summary>
        /// The body is {"model": model, "messages": [...]}, and the messages list is exactly what
        /// appendChatHistory collects for item. If ChatCancelEvent has no subscribers, null is
        /// passed as the cancel delegate.
        /// </summary>
        public void Chat(AIAChatMsgItem item, string model)
        {
            var body = new JObject();
            body["model"] = model;
    
            var messages = new JArray();
            appendChatHistory(messages, item);
            body["messages"] = messages;
    
            httpUtils.PostJSONChatStream("/chat", body.ToString(),ChatCancelEvent, null);
        }

        private void appendChatHistory(JArray messages,AIAChatMsgItem item)
        {
            List<AIAChatMsgItem> itemList = chatHistoryTable.GetHistory(item);
            if (itemList.Count > 0)
            {
                foreach (AIAChatMsgItem it in itemList)
                {
                    var message = new JObject();
                    // Only the exact string "Human" maps to "user"; every other role, whatever its
                    // text, is sent as "assistant".
                    message["role"] = it.ChatRole.Equals("Human") ? "user" : "assistant";
                    message["content"] = it.ChatMsg;
                    // The "images" key is added only when the entry has at least one image, so
                    // text-only messages carry just role and content.
                    if (it.Images.Count > 0)
                    {
                        var image_base64s = new JArray();
                        foreach (var img in it.Images)
                        {
                            image_base64s.Add(ImageUtils.Image2Base64(img, 960));
                        }
                        message["images"] = image_base64s;
                    }
                    messages.Add(message);
                }
            }
        }
        
        public void CancelChat()
        {
            httpUtils.CancelRequest();
        }
        /// <summary>
        /// The callback runs only for non-error responses, so on failure the caller is never called
        /// back. The same holds for list_local_models.
        /// </summary>
        public void list_running_models(HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.Get("/ps", (resp) =>
            {
                if (!resp.IsError())
                {
                    if (responseEvent != null)
                    {
                        responseEvent.Invoke(resp);
                    }  
                }
            });
        }
        
        public void list_local_models(HttpUtils.ResponseEvent responseEvent = null)
        {
            httpUtils.Get("/tags", (resp) =>
            {
                if (!resp.IsError())
                {
                    if (responseEvent != null)
                    {
                        responseEvent.Invoke(resp);
                    }  
                }
            });
        }
    }
}
