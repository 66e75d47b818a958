/*
 * Tracks the current action, data object and data id of one submit queue for a chosen model. These
 * values are stored and returned only when the model equals the one literal the class checks for.
 * For any other model the setters do nothing, the getters return an empty string or -1, and the
 * queue always reports idle. SetModel has to come first, because every member except GetData and
 * GetModel calls Model.Equals.
 */
using System;

namespace AIDesktopTools.DataItems
{
    public class SubmitQueueData
    {
        private string Model { get; set; }

        private SDWebUIAPIData? SDWebUIAPI_Data { get; set; }
        private int SDWebUIAPI_CurDataId { get; set; }
        private string? SDWebUIAPI_Action { get; set; }

        public void ResetAction()
        {
            if (this.Model.Equals("SDWebUI"))
            {
                this.SDWebUIAPI_Action = "";
            }
        }

        public void SetModel(string model)
        {
            this.Model = model;
        }

        public string GetModel()
        {
            return this.Model;
        }

        public bool IsModel(string model)
        {
            if (this.Model.Equals(model))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Idle means no action is set: null and empty both count, which is why ResetAction stores
        /// an empty string.
        /// </summary>
        public bool IsIdle()
        {
            if (this.Model.Equals("SDWebUI"))
            {
                if (this.SDWebUIAPI_Action == null || this.SDWebUIAPI_Action.Length == 0)
                {
                    return true;
                }
                return false;
            }
            return true;
        }

        public void SetAction(string action = "")
        {
            if (this.Model.Equals("SDWebUI"))
            {
                this.SDWebUIAPI_Action = action;
            }
        }

        public string GetAction()
        {
            if (this.Model.Equals("SDWebUI"))
            {
                return SDWebUIAPI_Action;
            }
            return "";
        }

        public bool IsAction(string action)
        {
            if (this.Model.Equals("SDWebUI"))
            {
                return this.SDWebUIAPI_Action == action;
            }
            return false;
        }

        public void SetData(object data)
        {
            if (this.Model.Equals("SDWebUI"))
            {
                // Direct cast: any non-null object of another type throws InvalidCastException,
                // while null is stored as is.
                this.SDWebUIAPI_Data = (SDWebUIAPIData)data;
            }
        }

        /// <summary>
        /// Ignores the model. Only T equal to SDWebUIAPIData returns the stored object, which may
        /// be null; every other T gets default(T).
        /// </summary>
        public T? GetData<T>()
        {
            if (typeof(T) == typeof(SDWebUIAPIData))
            {
                return (T)(object)this.SDWebUIAPI_Data;
            }
            return default(T);
        }

        public void SetCurDataID(int data_id) 
        {
            if (this.Model.Equals("SDWebUI"))
            {
                this.SDWebUIAPI_CurDataId = data_id;
            }
        }

        public int GetCurDataId()
        {
            if (this.Model.Equals("SDWebUI"))
            {
                return SDWebUIAPI_CurDataId;
            }
            return -1;
        }
    }
}
