using AIDesktopTools.Utils;

namespace AIDesktopTools.DataItems
{
    /// <summary>
    /// A plan card in the user centre; PlanHash picks the section of the pricing page.
    /// </summary>
    public class RechargeOptionData
    {
        public string PlanName { get; set; } = "";
        public string PlanDesc { get; set; } = "";
        public string PlanHash { get; set; } = "";

        public void setPlan(string nameKey, string descKey, string hash)
        {
            PlanName = LanguageManager.GetString(nameKey);
            PlanDesc = LanguageManager.GetString(descKey);
            PlanHash = hash;
        }
    }
}
