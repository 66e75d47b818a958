/*
 * Builds the key identifying one Kling video request from the input's normalized identity plus the
 * trimmed prompt, resolution and duration.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using AIDesktopTools.DataItems;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Utils;
using Newtonsoft.Json.Linq;

namespace AIDesktopTools.Server
{
    internal static class KlingVideoTaskIdentity
    {
        internal static string CreateRequestKey(
            string inputPath,
            string prompt,
            string resolution,
            string duration)
        {
            var identity = RemoveBgTaskIdentity.NormalizeInputIdentity(inputPath);
            try
            {
                // When the file exists, its length and last write time are appended, so editing or
                // replacing it yields a new key. Any error while reading them leaves only the path
                // identity.
                if (File.Exists(inputPath))
                {
                    var fileInfo = new FileInfo(inputPath);
                    identity += "|" +
                                fileInfo.Length + "|" +
                                fileInfo.LastWriteTimeUtc.Ticks;
                }
            }
            catch
            {
            }

            // Each value is trimmed, with null read as empty. For example, " 1080p " and "1080p"
            // give the same key.
            return RemoveBgTaskIdentity.CreateInputKey(identity +
                                                       "|prompt:" + (prompt ?? "").Trim() +
                                                       "|resolution:" + (resolution ?? "").Trim() +
                                                       "|duration:" + (duration ?? "").Trim());
        }
    }
}
