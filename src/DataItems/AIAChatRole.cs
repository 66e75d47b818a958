/*
 * Defines the two role strings that messages are compared against and the default avatars, which
 * the static initializers load from resources.
 */
using System;
using System.Windows.Media.Imaging;
using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    public class AIAChatRole
    {
        public AIAChatRole() { }
        
        public static String AI { get; set; } = "AI";
        public static String Human { get; set; } = "Human";

        public static BitmapImage HumanAvatar { get; set; } = ImageUtils.GetImageFromResource("avatar_human.png");
        public static BitmapImage AIAvatar { get; set; } = ImageUtils.GetImageFromResource("avatar_ai.png");
    }
}
