/*
 * Bindable view of the signed-in user for WPF: level score and percentage, avatar image, nickname
 * and membership expiry, each raising PropertyChanged only on change. SetData copies a
 * UserBaseInfo into it, routing the avatar through SetAvatar and the scores through SetLevelScore
 * so the derived percentage stays in step. A remote avatar is set from a download callback, which
 * also caches the image and updates the stored configuration.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;

using AIDesktopTools.Utils;


namespace AIDesktopTools.DataItems
{
    public class UserInfo : INotifyPropertyChanged
    {
        private int levelScore = 0;
        public int LevelScore
        {
            get { return levelScore; }
            set
            {
                if (this.levelScore != value)
                {
                    this.levelScore = value;
                    OnPropertyChanged(nameof(LevelScore));
                }
            }
        }

        private int levelScoreMax = 0;
        public int LevelScoreMax
        {
            get { return levelScoreMax; }
            set
            {
                if (this.levelScoreMax != value)
                {
                    this.levelScoreMax = value;
                    OnPropertyChanged(nameof(LevelScoreMax));
                }
            }
        }

        private double levelScorePercent = 0;
        /// <summary>
        /// Derived value: SetLevelScore recomputes it, but setting LevelScore or LevelScoreMax on
        /// its own leaves it unchanged.
        /// </summary>
        public double LevelScorePercent
        {
            get { return levelScorePercent; }
            set
            {
                if (this.levelScorePercent != value)
                {
                    this.levelScorePercent = value;
                    OnPropertyChanged(nameof(LevelScorePercent));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private BitmapImage avatar;
        public BitmapImage Avatar
        {
            get { return this.avatar; }
            set
            {
                if (!object.Equals(this.avatar, value))
                {
                    this.avatar = value;
                    OnPropertyChanged(nameof(Avatar));
                }
            }
        }

        private string nickName = "";
        public string NickName
        {
            get { return this.nickName; }
            set
            {
                if (this.nickName != value)
                {
                    this.nickName = value;
                    OnPropertyChanged(nameof(NickName));
                }
            }
        }

        //VIP有效期
        private long expiredVIP = DateTimeUtils.GetNowDayTimestamp();
        /// <summary>
        /// Starts at DateTimeUtils.GetNowDayTimestamp when the object is built; SetExpired replaces
        /// it and refreshes ExpiredVIPStr and ShowBuyVIP together.
        /// </summary>
        public long ExpiredVIP
        {
            get { return this.expiredVIP; }
            set
            {
                if(this.expiredVIP != value)
                {
                    this.expiredVIP = value;
                    OnPropertyChanged(nameof(ExpiredVIP));
                }
            }
        }

        private Visibility showBuyVIP = Visibility.Visible;
        public Visibility ShowBuyVIP
        {
            get { return this.showBuyVIP; }
            set
            {
                if (this.showBuyVIP != value)
                {
                    this.showBuyVIP = value;
                    OnPropertyChanged(nameof(ShowBuyVIP));
                }
            }
        }

        private string expiredVIPStr = "--";
        public string ExpiredVIPStr
        {
            get { return this.expiredVIPStr; }
            set
            {
                if (this.expiredVIPStr != value)
                {
                    this.expiredVIPStr = value;
                    OnPropertyChanged(nameof(ExpiredVIPStr));
                }
            }
        }

        public UserInfo()
        {
            // The theme's default user image is shown until SetAvatar replaces it; an empty path
            // passed to SetAvatar keeps it.
            Avatar = ThemeUtils.getBitmapImage("user_normal");
        }

        public void SetExpired(long expired)
        {
            this.ExpiredVIP = expired;
            this.ExpiredVIPStr = "专业版会员 " + DateTimeUtils.FormatDayTimestamp(this.ExpiredVIP) + "到期";
            // The buy prompt is visible only when DateTimeUtils.TimeDiffSeconds of the expiry
            // against now is negative; otherwise it is collapsed.
            this.ShowBuyVIP = DateTimeUtils.TimeDiffSeconds(expired, DateTime.Now) < 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Chooses a source by path: an existing local file is loaded directly, a string starting
        /// with http is downloaded, and anything else gets the avatar_ai theme image. The local
        /// file check comes first, so an existing file whose path begins with http still loads from
        /// disk.
        /// </summary>
        public void SetAvatar(string image_path)
        {
            if (string.IsNullOrEmpty(image_path))
            {
                return;
            }

            if (System.IO.File.Exists(image_path))
            {
                this.Avatar = ImageUtils.getImageSource(image_path);
            }
            else if (image_path.StartsWith("http"))
            {
                string image_save_path = System.Environment.CurrentDirectory + "/" + "cache/";
                if (!System.IO.Directory.Exists(image_save_path))
                {
                    FileUtils.CreateDirectory(image_save_path);
                }
                // Naming the file after the MD5 of the URL gives the same URL the same cache file
                // name on every call.
                string image_save_name = SecureUtils.getMD5(image_path) + ".png";
                image_save_path += image_save_name;

                // On success the callback sets Avatar, writes the image under the cache path, and
                // stores that full path in the shared Config before saving it. On failure it shows
                // the avatar theme image and leaves Config untouched.
                ImageUtils.DownloadImage(image_path, image =>
                {
                    if (image != null)
                    {
                        this.Avatar = image;
                        ImageUtils.saveImageFromBitmapImage(image, FileUtils.getSaveFilePath(image_save_path));
                        Config.get().UserBaseInfo.Avatar = image_save_path;
                        Config.save();
                    }
                    else
                    {
                        this.Avatar = ThemeUtils.getBitmapImage("avatar");
                    }
                });
            }
            else
            {
                this.Avatar = ThemeUtils.getBitmapImage("avatar_ai");
            }
        }

        public void SetNickName(string nickname)
        {
            // An empty nickname is displayed as the default user label.
            this.NickName = nickname.Length == 0 ? "用户" : nickname;
        }

        public void SetData(UserBaseInfo userBaseInfo)
        {
            this.NickName = userBaseInfo.NickName.Length == 0 ? "用户" : userBaseInfo.NickName;
            this.SetAvatar(userBaseInfo.Avatar);
            this.SetLevelScore(userBaseInfo.LevelScore, userBaseInfo.LevelScoreMax);
        }

        public void SetLevelScore(int levelScore, int levelScoreMax)
        {
            this.LevelScore = levelScore;
            this.LevelScoreMax = levelScoreMax;
            // Both scores are converted to double first, so 30 of 120 gives 25.0 rather than
            // integer 0. A zero maximum yields infinity, or NaN for 0 of 0, rather than an
            // exception.
            this.LevelScorePercent = (double)this.LevelScore / (double)this.LevelScoreMax * 100;
        }

    }
}
