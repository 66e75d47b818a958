/*
 * A bindable view model for one subscription plan card. It holds the plan type, billing period and
 * its display label, the current and previous price, and the border brush, border style and
 * purchase-limit image taken from theme resources. Each setter raises PropertyChanged only when
 * the value actually changes, so bound UI refreshes once per real change. The set* helpers map
 * codes such as "year" to display text. setChecked gives radio-like selection across a collection
 * by resetting every plan and then styling this one.
 */
using AIDesktopTools.Utils;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AIDesktopTools.DataItems;

public class UserPlan : INotifyPropertyChanged
{
    /// <summary>
    /// Defaults match what setDurationType("year") and setUserPlanType("pro") would produce.
    /// </summary>
    private string durationType = "year";
    private string durationTypeStr = "年度";
    private string userPlanType = "pro";
    private string userPlanTypeStr = "专业版";

    private double userPlanPrice = 0;
    private double userPlanPriceOld = 0;


    /// <summary>
    /// The initial look equals reRenderForChecked(false), i.e. an unchecked card.
    /// </summary>
    private SolidColorBrush borderBrush = ThemeUtils.getSolidColorBrush("SCB_23");
    private Style borderStyle = ThemeUtils.getStyle("BorderShadow3");

    /// <summary>
    /// Starts as setShowBuyLimit(true) would leave it.
    /// </summary>
    private BitmapImage buyLimitImage = ThemeUtils.getBitmapImage("buy_limit");



    public event PropertyChangedEventHandler? PropertyChanged;
    protected virtual void OnPropertyChanged(string propertyName)
    {

        // With no subscribers this does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public string DurationType
    {
        get { return durationType; }
        set
        {
            // String comparison is ordinal, so assigning identical text raises no notification.
            if (durationType != value)
            {
                durationType = value;
                OnPropertyChanged("DurationType");
            }
        }
    }
    public string DurationTypeStr
    {
        get { return durationTypeStr; }
        set
        {
            if (durationTypeStr != value)
            {
                durationTypeStr = value;
                OnPropertyChanged("DurationTypeStr");
            }
        }
    }
    public string UserPlanType
    {
        get { return userPlanType; }
        set
        {
            if (userPlanType != value)
            {
                userPlanType = value;
                OnPropertyChanged("UserPlanType");
            }
        }
    }
    public string UserPlanTypeStr
    {
        get { return userPlanTypeStr; }
        set
        {
            if (userPlanTypeStr != value)
            {
                userPlanTypeStr = value;
                OnPropertyChanged("UserPlanTypeStr");
            }
        }
    }
    public double UserPlanPrice
    {
        get { return userPlanPrice; }
        set
        {
            // Doubles are compared exactly; assigning an equal price raises nothing.
            if (userPlanPrice != value)
            {
                userPlanPrice = value;
                OnPropertyChanged("UserPlanPrice");
            }
        }
    }
    public double UserPlanPriceOld
    {
        get { return userPlanPriceOld; }
        set
        {
            if (userPlanPriceOld != value)
            {
                userPlanPriceOld = value;
                OnPropertyChanged("UserPlanPriceOld");
            }
        }
    }


    public SolidColorBrush BorderBrush
    {
        get { return borderBrush; }
        set
        {
            // Brush comparison is by reference, so a different instance with the same color still
            // notifies.
            if (borderBrush != value)
            {
                borderBrush = value;
                OnPropertyChanged("BorderBrush");
            }
        }
    }

    public Style BorderStyle
    {
        get { return borderStyle; }
        set
        {
            // Styles are compared by reference as well.
            if (borderStyle != value)
            {
                borderStyle = value;
                OnPropertyChanged("BorderStyle");
            }
        }
    }


    public BitmapImage BuyLimitImage
    {
        get { return buyLimitImage; }
        set
        {
            if (buyLimitImage != value)
            {
                buyLimitImage = value;
                OnPropertyChanged("BuyLimitImage");
            }
        }
    }


    public void setShowBuyLimit(bool isShow)
    {
        // False selects the "buy_limit_empty" image instead.
        BuyLimitImage = isShow ? ThemeUtils.getBitmapImage("buy_limit") : ThemeUtils.getBitmapImage("buy_limit_empty");
    }


    public void setUserPlanType(string upType)
    {
        // Only "pro" is recognised; any other code leaves the plan unchanged, and null throws.
        if (upType.Equals("pro"))
        {
            UserPlanType = "pro";
            UserPlanTypeStr = "专业版";
        }
    }

    public void setPlanPrice(double price, double price_old)
    {
        // Raises up to two separate notifications, one per price that changed.
        UserPlanPrice = price;
        UserPlanPriceOld = price_old;
    }

    public void setDurationType(string durationType)
    {
        // Codes other than year, season and month are ignored, and null throws.
        if (durationType.Equals("year"))
        {
            DurationType = "year";
            DurationTypeStr = "年度";
        }
        else if (durationType.Equals("season"))
        {
            DurationType = "season";
            DurationTypeStr = "季度";
        }
        else if (durationType.Equals("month"))
        {
            DurationType = "month";
            DurationTypeStr = "月度";
        }
    }

    /// <summary>
    /// With a list, every item is unchecked first, including this plan if it is in the list, and
    /// then this plan gets isChecked. With isChecked true, exactly this card ends up highlighted.
    /// Recursing with null styles each item without iterating the list again.
    /// </summary>
    public void setChecked(ObservableCollection<UserPlan>? list, bool isChecked)
    {
        if (list == null)
        {
            reRenderForChecked(isChecked);
            return;
        }

        foreach (UserPlan item in list)
        {
            item.setChecked(null, false);
        }
        reRenderForChecked(isChecked);

    }

    private void reRenderForChecked(bool isChecked)
    {
        // Checked uses SCB_22 with BorderShadow4; unchecked uses SCB_23 with BorderShadow3.
        string scbStr = isChecked ? "SCB_22" : "SCB_23";
        BorderBrush = ThemeUtils.getSolidColorBrush(scbStr);

        string styleStr = isChecked ? "BorderShadow4" : "BorderShadow3";
        BorderStyle = ThemeUtils.getStyle(styleStr);
    }
}
