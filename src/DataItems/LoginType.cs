/*
 * String codes naming the three login kinds the code distinguishes.
 */
namespace AIDesktopTools.DataItems
{
    public class LoginType
    {
        public const string WeChat = "wechat";
        public const string Account = "account";
        public const string AccountCom = "account_com";
    }
}
