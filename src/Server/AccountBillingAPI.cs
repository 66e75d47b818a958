/*
 * Calls the account billing endpoints through one shared HttpUtils. Subscription status and
 * invoice pages are read with GETs that carry only the token headers from ServerAPI.WithToken.
 * Cancel, resume and billing-document requests are POSTs whose headers come from
 * CreateMutationHeaders. Every method passes its responseEvent straight to HttpUtils without
 * checking the result, so callers handle the response themselves.
 */
using System.Collections.Generic;
using System.Windows;
using Newtonsoft.Json.Linq;
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Server
{
    public sealed class AccountBillingAPI
    {
        private readonly HttpUtils httpUtils = new HttpUtils("https://toolhost.example/api");

        public void GetSubscriptionStatus(HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Get("/sketchupaccount/subscription_status", null, responseEvent, ServerAPI.WithToken());
        }

        public void GetInvoices(int page, HttpUtils.ResponseEvent responseEvent)
        {
            // The page number travels as a query-string value.
            var query = new Dictionary<string, string> { { "page", page.ToString() } };
            httpUtils.Get("/sketchupaccount/list_invoices", query, responseEvent, ServerAPI.WithToken());
        }

        public void CancelSubscription(HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/sketchupaccount/cancel_subscription", null, responseEvent, CreateMutationHeaders());
        }

        public void ResumeSubscription(HttpUtils.ResponseEvent responseEvent)
        {
            httpUtils.Post("/sketchupaccount/resume_subscription", null, responseEvent, CreateMutationHeaders());
        }

        public void GetBillingDocumentUrl(string documentId, string action, HttpUtils.ResponseEvent responseEvent)
        {
            // Null arguments become empty strings, so the form always contains both document_id
            // and action.
            var form = new Dictionary<string, string>
            {
                { "document_id", documentId ?? string.Empty },
                { "action", action ?? string.Empty }
            };
            httpUtils.Post("/sketchupaccount/billing_document_url", form, responseEvent, CreateMutationHeaders());
        }

        /// <summary>
        /// Every state-changing billing call adds this header; the read-only GET calls do not. The
        /// user's token goes with every call.
        /// </summary>
        private static Dictionary<string, string> CreateMutationHeaders()
        {
            var headers = ServerAPI.WithToken();
            headers["X-Requested-With"] = "XMLHttpRequest";
            return headers;
        }
    }
}
