/*
 * Stores and reads individual chat messages in the ChatHistory table, one row per message, each
 * tagged with a ChatRound number. Add saves any images to disk, then Base64-encodes the message
 * text, the relative image paths and the serialized attachments, escapes them and inserts them.
 * GetHistory reverses that for one round and reloads the images from the same folder.
 * GetRoundHistory returns one entry per round within a time window. The image files under
 * ImagePath and the stored relative paths must stay in step, because reading joins the two to
 * rebuild each file path.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DBTables
{
    public class ChatHistoryTable : SQLiteHelper
    {
        private string table_name = "ChatHistory";

        /// <summary>
        /// Root folder for saved chat images. Add stores paths relative to it and GetHistory
        /// prefixes it again when loading, so changing it leaves images that were already recorded
        /// unreachable.
        /// </summary>
        private string ImagePath = Environment.CurrentDirectory + "\\aiachche\\";

        public void Add(AIAChatMsgItem item)
        {
            //获取当前的时间戳
            long chatTimestamp = DateTimeUtils.GetNowDayTimestamp();

            string ChatMsg = StringUtils.ToBase64(item.ChatMsg);
            string ChatImagesPath = "";
            // Received images take priority: ImagesSend is used only when Images is null or empty.
            // GetHistory later routes the images back by the message's role, not by the collection
            // they came from.
            ObservableCollection<BitmapImage> ChatImages = item.Images != null && item.Images.Count > 0 ? item.Images : item.ImagesSend;
            if (ChatImages != null && ChatImages.Count > 0)
            {
                // The folder name is derived from the current date. It is also the first segment
                // of every stored relative path, so GetHistory can find each file by joining that
                // path with ImagePath.
                string dateFile = DateTime.Now.ToString(@"yyyy\dd");
                string pathFile = ImagePath + "\\" + dateFile + "\\";
                if (!Directory.Exists(pathFile))
                {
                    try
                    {
                        Directory.CreateDirectory(pathFile);
                    }
                    catch
                    {
                        // A failure here is only reported. The loop below still tries to save each
                        // image into the folder that could not be created.
                        MessageBoxUtils.Error("警告：图片资源目录创建失败", null);
                    }
                }
                foreach (BitmapImage bitmapImage in ChatImages)
                {
                    // Each file name is eight random digits plus .png, generated afresh for each
                    // image.
                    string imageFileName = ComUtils.GenRandNumString(8) + ".png";
                    // Entries are joined with '|' as the separator. For example, two images give
                    // "<folder>\12345678.png|<folder>\87654321.png|" before the trailing separator
                    // is cut off.
                    ChatImagesPath += dateFile + "\\" + imageFileName + "|";
                    ImageUtils.saveImageFromBitmapImage(bitmapImage, pathFile + imageFileName);
                }
                // Drops the final '|'. This runs only inside the branch where at least one entry
                // was appended, so there is always a character to remove.
                ChatImagesPath = ChatImagesPath.Substring(0, ChatImagesPath.Length - 1);
            }
            // All text fields are Base64-encoded before escaping, so every reader must decode them
            // with StringUtils.FromBase64.
            ChatImagesPath = StringUtils.ToBase64(ChatImagesPath);
            string AttachmentsPath = StringUtils.ToBase64(AgentAttachmentItem.SerializeList(item.Attachments));
            string escapedChatMsg = SQLiteHelper.EscapeSql(ChatMsg);
            string escapedChatRole = SQLiteHelper.EscapeSql(item.ChatRole);
            string escapedChatImagesPath = SQLiteHelper.EscapeSql(ChatImagesPath);
            string escapedAttachmentsPath = SQLiteHelper.EscapeSql(AttachmentsPath);
            // Only the string values are quoted and escaped. The timestamp and the round number
            // are numeric and are interpolated directly.
            string sql = $"insert into {table_name}(ChatMsg,ChatTimestamp,ChatRole,ChatRound,ChatImages,ChatAttachments) values('{escapedChatMsg}',{chatTimestamp},'{escapedChatRole}',{item.chatRound},'{escapedChatImagesPath}','{escapedAttachmentsPath}')";
            __ExecuteNonQuery(sql);
        }

        /// <summary>
        /// 历史记录内容没有问题按轮次提取，只提取问题部分（前部分表示按照当前时间获取）
        /// </summary>
        /// <param name="dateTimeType">时间数值当前时间：Today，三天内：Near 3 days，一周内：Near a week,此后：All time</param>
        /// <returns></returns>
        public List<AIAHistoryItem> GetRoundHistory(string dateTimeType)
        {
            // Used as a set of the round numbers already emitted, so each round appears only once.
            Dictionary<string, string> iRounds = new Dictionary<string, string>();
            List<AIAHistoryItem> historyItems = new List<AIAHistoryItem>();
            TimeRange timeRange = DateTimeUtils.GetTimeRange(dateTimeType);
            // With ascending id order, the first row met for a round is its earliest message, and
            // that message becomes the entry's title.
            string sql = $"select * from {table_name} where ChatTimestamp >= {timeRange.TimeStart} and ChatTimestamp <= {timeRange.TimeEnd} order by id asc";
            DataTable dataTable = __ExecuteQuery(sql);
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    if (!iRounds.ContainsKey(row["ChatRound"].ToString())){
                        AIAHistoryItem historyItem = new AIAHistoryItem();
                        historyItem.Title = StringUtils.FromBase64(row["ChatMsg"].ToString());
                        // long.Parse throws if the stored ChatRound is not a whole number.
                        historyItem.ChatRound = long.Parse(row["ChatRound"].ToString());
                        historyItem.DateTimeType = dateTimeType;
                        historyItems.Add(historyItem);
                        iRounds[row["ChatRound"].ToString()] = row["ChatRound"].ToString();
                    }
                }
            }
            return historyItems;
        }

        public List<AIAChatMsgItem> GetHistory(AIAChatMsgItem aiaChatMsgItem) {
           return GetHistory(aiaChatMsgItem.ChatRound);
        }

        public List<AIAChatMsgItem> GetHistory(AIAChatRoundItem roundHistoryItem) {
            return GetHistory(roundHistoryItem.ChatRound);
        }

        /// <summary>
        /// Loads every message of one round in insertion order. For each row it decodes the text,
        /// reloads the images from disk and deserializes the attachments before calling UpdateData
        /// on the item.
        /// </summary>
        public List<AIAChatMsgItem> GetHistory(long chatRound)
        {
            List<AIAChatMsgItem> historyItems = new List<AIAChatMsgItem>();
            string sql = $"select * from {table_name} where ChatRound = {chatRound} order by id asc";
            DataTable dataTable = __ExecuteQuery(sql);
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    AIAChatMsgItem historyItem = new AIAChatMsgItem();
                    historyItem.ChatMsg = StringUtils.FromBase64(row["ChatMsg"].ToString());
                    historyItem.ChatRole = row["ChatRole"].ToString();
                    historyItem.ChatMsgDisplay = historyItem.ChatMsg;
                    historyItem.IsRawMarkdown = true;//来自于数据库加载出来的，也是历史记录
                    string ChatImagesPath = row["ChatImages"].ToString();
                    ChatImagesPath = StringUtils.FromBase64(ChatImagesPath);
                    // Decoded strings of five characters or fewer are treated as holding no
                    // images.
                    if(ChatImagesPath.Length > 5)
                    {
                        string[] ChatImagesPaths = ChatImagesPath.Split('|');
                        foreach (string ChatImagePath in ChatImagesPaths)
                        {
                            string path = ImagePath + ChatImagePath;
                            // Empty segments and files missing from disk are skipped without
                            // error, so a message can come back with fewer images than were saved.
                            if (ChatImagePath.Length != 0 && File.Exists(path))
                            {
                                BitmapImage bitmapImage = ImageUtils.getImageSource(path);
                                // Human messages get their images in ImagesSend and every other
                                // role gets them in Images, matching the two collections that Add
                                // reads from.
                                if (historyItem.ChatRole == AIAChatRole.Human)
                                {
                                    historyItem.ImagesSend.Add(bitmapImage);
                                }
                                else
                                {
                                    historyItem.Images.Add(bitmapImage);
                                }
                            }
                        }
                    }
                    // Tables without a ChatAttachments column still load; the attachments are then
                    // left at the item's default.
                    if (dataTable.Columns.Contains("ChatAttachments"))
                    {
                        string rawAttachments = row["ChatAttachments"].ToString();
                        if (!string.IsNullOrWhiteSpace(rawAttachments))
                        {
                            rawAttachments = StringUtils.FromBase64(rawAttachments);
                            historyItem.Attachments = AgentAttachmentItem.DeserializeList(rawAttachments);
                        }
                    }
                    // UpdateData runs only after all fields, including images and attachments,
                    // have been set.
                    historyItem.UpdateData();
                    historyItems.Add(historyItem);
                }
            }
            return historyItems;
        }

        /// <summary>
        /// Removes only the message rows. The round's own row lives in ChatRoundTable and is
        /// deleted there separately.
        /// </summary>
        public void deleteByChatRound(AIAChatRoundItem item)
        {
            string sql = $"delete from {table_name} where ChatRound = {item.ChatRound}";
            __ExecuteNonQuery(sql);
        }
    }
}
