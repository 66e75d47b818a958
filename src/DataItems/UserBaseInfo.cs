/*
 * Persisted account profile of the signed-in user. The plain password is left out of
 * System.Text.Json output and is kept instead as EncryptedPassword, produced with Windows DPAPI in
 * current-user scope and Base64-encoded. Only the same Windows user account can read it back
 * through GetDecryptedPassword. isNeedUpdate decides when profile details should be fetched again.
 */
using AIDesktopTools.Utils;
using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using Base64 = System.Convert;

namespace AIDesktopTools.DataItems
{
    public class UserBaseInfo
    {
        public string NickName { get; set; } = "";
        public string Avatar { get; set; } = "";
        public string Account { get; set; } = "";
        [JsonIgnore]
        public string Password { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string Token { get; set; } = "";
        public string AgentToken { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public long AvatarUpdateTime { get; set; } = 0;
        public string CreateTime { get; set; } = "";
        public int LevelScore { get; set; } = 0;
        public int LevelScoreMax { get; set; } = 100;
        public int ConSignDays { get; set; } = 0;
        public string SignInfos { get; set; } = "";

        public UserBaseInfo()
        {

        }

        /// <summary>
        /// True when the avatar, nickname or creation time is empty, or when more than 30 has
        /// passed on the DateTimeUtils.GetNowTimestamp scale since AvatarUpdateTime; the default
        /// stamp of 0 therefore makes it true.
        /// </summary>
        public bool isNeedUpdate()
        {
            if (this.Avatar.Length == 0 || this.NickName.Length == 0 || this.CreateTime.Length == 0
                || (DateTimeUtils.GetNowTimestamp() - this.AvatarUpdateTime) > 30)
            {
                return true;
            }
            return false;
        }

        public bool isAvatarExists()
        {
            // Treats Avatar as a file name under the cache folder of the current working
            // directory.
            return System.IO.File.Exists(System.Environment.CurrentDirectory + "\\cache\\" + this.Avatar);
        }

        /// <summary>
        /// Both parameters default to 0, so a call without arguments sets LevelScoreMax to 0 rather
        /// than the property's initial 100.
        /// </summary>
        public void setLevelScore(int levelScore = 0, int levelScoreMax = 0)
        {
            this.LevelScore = levelScore;
            this.LevelScoreMax = levelScoreMax;
        }

        public void SetPasswordEncrypted(string plainPassword)
        {
            // The plain copy is cleared first, so only the encrypted form remains, even when
            // encryption fails and the stored value ends up empty.
            this.Password = "";
            if (string.IsNullOrEmpty(plainPassword))
            {
                this.EncryptedPassword = "";
                return;
            }
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(plainPassword);
                byte[] encrypted = System.Security.Cryptography.ProtectedData.Protect(
                    data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                this.EncryptedPassword = Base64.ToBase64String(encrypted);
            }
            catch
            {
                this.EncryptedPassword = "";
            }
        }

        public string GetDecryptedPassword()
        {
            if (string.IsNullOrEmpty(this.EncryptedPassword))
                return "";
            // Any decoding or decryption failure, such as data protected by another Windows user,
            // returns an empty string.
            try
            {
                byte[] encrypted = Base64.FromBase64String(this.EncryptedPassword);
                byte[] decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch
            {
                return "";
            }
        }
    }
}
