/*
 * Drives the account page: points and check-in rewards, plan tiles, subscription status with
 * cancel and resume, paged point-usage history, and paged billing documents. Local data comes from
 * the shared config, and the remote sections go through the billing and score-detail API clients.
 * Each remote section loads lazily the first time its tab is shown while the control is loaded.
 * Each load pairs a loading flag with a request version, so stale callbacks are dropped. Unloading
 * detaches the global event handlers and invalidates in-flight requests. Loading again re-fetches
 * whichever tab is visible.
 */
using AIDesktopTools.DataItems;
using AIDesktopTools.Extends;
using AIDesktopTools.Interfaces;
using AIDesktopTools.Modules.Components;
using AIDesktopTools.Utils;
using AIDesktopTools.Server;
using AIDesktopTools.Windows;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Text;

namespace AIDesktopTools.Modules {
    /// <summary>
    /// UserCenter.xaml 的交互逻辑
    /// </summary>
    public partial class UserCenter : UserControl, INotifyPropertyChanged {
        /// <summary>
        /// API clients are created once per control and reused for every request; their callbacks
        /// update the named XAML elements and the bound collections directly.
        /// </summary>
        private readonly AIDesktopTools.Server.ServerAPI serverAPI = new AIDesktopTools.Server.ServerAPI();
        private readonly AccountBillingAPI accountBillingAPI = new AccountBillingAPI();
        private readonly ScoreDetailsAPI scoreDetailsAPI = new ScoreDetailsAPI();
        /// <summary>
        /// Bound list of invoice rows for the current billing page; it is cleared at the start of
        /// every page load and refilled only when a response succeeds.
        /// </summary>
        private readonly ObservableCollection<BillingRecordData> billingRecords =
            new ObservableCollection<BillingRecordData>();
        /// <summary>
        /// Bound list of usage rows for the current usage page; like the billing list, it is
        /// emptied before each request, so a failed load leaves it empty.
        /// </summary>
        private readonly ObservableCollection<ScoreConsumptionData> scoreConsumptionRecords =
            new ObservableCollection<ScoreConsumptionData>();
        /// <summary>
        /// Lets doInit fill user info, plan tiles and check-in days only on its first call; later
        /// calls just re-show the notification panel.
        /// </summary>
        private bool isFirstInit = true;
        /// <summary>
        /// Tracks whether the message and language handlers are subscribed, so Loaded subscribes
        /// once and Unloaded unsubscribes only what was added.
        /// </summary>
        private bool eventHandlersAttached = false;
        /// <summary>
        /// Set by SelectTab the first time a tab is shown while loaded, so switching back to a tab
        /// does not re-fetch it; Unloaded clears all three flags.
        /// </summary>
        private bool subscriptionRequestStarted = false;
        private bool usageRequestStarted = false;
        private bool billingRequestsStarted = false;
        /// <summary>
        /// True while a request for that section is in flight; the loaders return early while set,
        /// except LoadSubscriptionStatus with force.
        /// </summary>
        private bool subscriptionLoading = false;
        private bool usageLoading = false;
        private bool invoiceLoading = false;
        /// <summary>
        /// Blocks a second cancel or resume call while one is pending; SetSubscriptionActionBusy
        /// keeps it in step with the buttons' enabled state.
        /// </summary>
        private bool subscriptionActionBusy = false;
        /// <summary>
        /// Each load increments its counter and captures the new value, and the callback returns at
        /// once if the counter has moved on. For example, if load 1 is pending and a forced retry
        /// makes it 2, the reply to 1 is ignored.
        /// </summary>
        private int subscriptionRequestVersion = 0;
        private int usageRequestVersion = 0;
        private int invoiceRequestVersion = 0;
        /// <summary>
        /// One-based usage page; usageTotalPages is never below 1, so the Prev and Next checks stay
        /// in range even when the total is 0.
        /// </summary>
        private int usagePage = 1;
        private int usageTotalPages = 1;
        private int usageTotal = 0;
        /// <summary>
        /// Billing paging has no total count, so Next is driven only by the server's has_more flag
        /// for the current page.
        /// </summary>
        private int billingPage = 1;
        private bool billingHasMore = false;
        /// <summary>
        /// Rows requested per usage page; it is also the divisor when the page count is derived
        /// from the server total.
        /// </summary>
        private const int UsagePageSize = 10;
        private MainWindow mainWindow = null;
        public event PropertyChangedEventHandler PropertyChanged;
        AIDesktopTools.Modules.Components.EN_NotificationPanel notificationPanel = null;
        private ObservableCollection<RechargeOptionData> rechargeOptionDatas = new ObservableCollection<RechargeOptionData>();
        /// <summary>
        /// Plan tiles are shown from this collection; the setter raises a change only when a
        /// different collection instance is assigned, so in-place Clear and Add rely on the
        /// collection's own notifications.
        /// </summary>
        public ObservableCollection<RechargeOptionData> RechargeOptionDatas {
            get { return rechargeOptionDatas; }
            set {
                if (rechargeOptionDatas == value)
                    return;
                rechargeOptionDatas = value;
                OnPropertyChanged(nameof(RechargeOptionDatas));
            }
        }
        private string conSignDays = string.Empty;
        /// <summary>
        /// Holds already-localized text for the consecutive check-in count, rebuilt by
        /// updateConSignDays rather than formatted in XAML.
        /// </summary>
        public string ConSignDays {
            get { return conSignDays; }
            set {
                if (conSignDays == value)
                    return;
                conSignDays = value;
                OnPropertyChanged(nameof(ConSignDays));
            }
        }
        private ObservableCollection<SignInInfo> signInfoList1 = new ObservableCollection<SignInInfo>();
        /// <summary>
        /// Check-in days 1 to 5, filled by initSignList.
        /// </summary>
        public ObservableCollection<SignInInfo> SignInfoList1 {
            get {
                return signInfoList1;
            }
            set {
                if (signInfoList1 == value)
                    return;
                signInfoList1 = value;
                OnPropertyChanged(nameof(SignInfoList1));
            }
        }
        private ObservableCollection<SignInInfo> signInfoList2 = new ObservableCollection<SignInInfo>();
        /// <summary>
        /// Check-in days 6 and 7, held apart from the first five.
        /// </summary>
        public ObservableCollection<SignInInfo> SignInfoList2 {
            get {
                return signInfoList2;
            }
            set {
                if (signInfoList2 == value)
                    return;
                signInfoList2 = value;
                OnPropertyChanged(nameof(SignInfoList2));
            }
        }

        private UserInfo userInfo = new UserInfo();
        /// <summary>
        /// Replacing the instance also raises PointsDisplay, because that text is derived from
        /// UserInfo.LevelScore.
        /// </summary>
        public UserInfo UserInfo {
            get {
                return userInfo;
            }
            set {
                if (userInfo == value)
                    return;
                userInfo = value;

                OnPropertyChanged(nameof(UserInfo));
                OnPropertyChanged(nameof(PointsDisplay));
            }
        }

        public ObservableCollection<BillingRecordData> BillingRecords => billingRecords;
        public ObservableCollection<ScoreConsumptionData> ScoreConsumptionRecords => scoreConsumptionRecords;
        /// <summary>
        /// Stays null until a subscription response parses; while null, a reload hides the card,
        /// and a language change skips re-rendering it.
        /// </summary>
        private SubscriptionStatusData subscriptionStatus = null;

        /// <summary>
        /// Formats the score with group separators in the UI culture; for example, 1234567 shows as
        /// "1,234,567".
        /// </summary>
        public string PointsDisplay {
            get {
                return UserInfo.LevelScore.ToString("N0", GetUiCulture());
            }
        }

        /// <summary>
        /// The control is its own binding source. SelectTab runs here only to set the initial
        /// visibility and tab styling; IsLoaded is still false, so no request starts until Loaded.
        /// </summary>
        public UserCenter() {
            InitializeComponent();
            this.DataContext = this;
            SelectTab(UserCenterTab.Points);
        }
     
        /// <summary>
        /// The window is stored on every call because later handlers use it for logout, user-info
        /// refresh and the contact window.
        /// </summary>
        public void doInit(MainWindow mainWindow) {
            this.mainWindow = mainWindow;
            ShowNotificationPanel(mainWindow);
            if (!isFirstInit) {
                 return;
            }
            this.updateUserInfo();
            this.initUserPlanList();
            this.initSignList();

            isFirstInit = false;
        }

        /// <summary>
        /// The panel is created once and reused; each call places it in the main window's side
        /// column, re-initializes it and shows the expand icon.
        /// </summary>
        public void ShowNotificationPanel(MainWindow mw) {
            if (this.notificationPanel == null) {
                this.notificationPanel = new AIDesktopTools.Modules.Components.EN_NotificationPanel();
            }
            mw.SetColWindowContent(notificationPanel);
            this.notificationPanel.Init();
            mw.showExpendIcon(true);
        }

        /// <summary>
        /// SetData changes the existing UserInfo object instead of replacing it, so the UserInfo
        /// setter does not fire, and PointsDisplay must be raised here by hand.
        /// </summary>
        public void updateUserInfo() {
            this.UserInfo.SetData(Config.get().UserBaseInfo);
            OnPropertyChanged(nameof(PointsDisplay));
            this.updateConSignDays();
        }

        /// <summary>
        /// Reads the stored check-in JSON by keys "1" to "7". Each key gives is_signed, where 1
        /// means signed, and a score; for example, day 3 reads "3.is_signed" and "3.score".
        /// </summary>
        private void initSignList() {
            SignInfoList1.Clear();
            JSONParser jsonParser = new JSONParser(Config.get().UserBaseInfo.SignInfos);
            for (int i = 1; i <= 5; i++) {
                int is_signed = jsonParser.GetInt($"{i}.is_signed");
                int score = jsonParser.GetInt($"{i}.score");
                SignInfoList1.Add(new SignInInfo(score, i, is_signed == 1));
            }
            SignInfoList2.Clear();
            for (int i = 6; i <= 7; i++) {
                int is_signed = jsonParser.GetInt($"{i}.is_signed");
                int score = jsonParser.GetInt($"{i}.score");
                SignInfoList2.Add(new SignInInfo(score, i, is_signed == 1));
            }
        }
        /// <summary>
        /// Rebuilds the three fixed plan tiles from resource keys and the hash each tile opens on
        /// the pricing page; it is called again on language change so the text is re-resolved.
        /// </summary>
        private void initUserPlanList() {
            RechargeOptionDatas.Clear();
            RechargeOptionData freeItem = new RechargeOptionData();
            freeItem.setPlan("UserCenter_PlanPayg", "UserCenter_PlanDescPayg", "payg");
            RechargeOptionDatas.Add(freeItem);

            RechargeOptionData monthlyItem = new RechargeOptionData();
            monthlyItem.setPlan("UserCenter_PlanMonthly", "UserCenter_PlanDescMonthly", "monthly");
            RechargeOptionDatas.Add(monthlyItem);

            RechargeOptionData yearlyItem = new RechargeOptionData();
            yearlyItem.setPlan("UserCenter_PlanYearly", "UserCenter_PlanDescYearly", "annual");
            RechargeOptionDatas.Add(yearlyItem);
        }
        /// <summary>
        /// Formats the stored consecutive-days count into the localized template and assigns it
        /// through ConSignDays to notify the view.
        /// </summary>
        private void updateConSignDays() {
            this.ConSignDays = LanguageManager.GetString("UserCenter_ConsecutiveDays", Config.get().UserBaseInfo.ConSignDays);
        }

        /// <summary>
        /// Shows one content panel and styles its tab button. It returns early if any panel is not
        /// yet created, and it starts the tab's first load only once the control is loaded.
        /// </summary>
        private void SelectTab(UserCenterTab tab) {
            if (SV_PointsContent == null || SV_UsageContent == null || SV_BillingContent == null) {
                return;
            }

            SV_PointsContent.Visibility = tab == UserCenterTab.Points ? Visibility.Visible : Visibility.Collapsed;
            SV_UsageContent.Visibility = tab == UserCenterTab.Usage ? Visibility.Visible : Visibility.Collapsed;
            SV_BillingContent.Visibility = tab == UserCenterTab.Billing ? Visibility.Visible : Visibility.Collapsed;

            ApplyTabAppearance(Btn_PointsTab, tab == UserCenterTab.Points);
            ApplyTabAppearance(Btn_UsageTab, tab == UserCenterTab.Usage);
            ApplyTabAppearance(Btn_BillingTab, tab == UserCenterTab.Billing);

            // The started flag is set before the call, so a repeated SelectTab of the same tab
            // does not queue a second first load.
            if (tab == UserCenterTab.Points && IsLoaded && !subscriptionRequestStarted) {
                subscriptionRequestStarted = true;
                LoadSubscriptionStatus();
            }

            if (tab == UserCenterTab.Usage && IsLoaded && !usageRequestStarted) {
                usageRequestStarted = true;
                LoadUsageHistory(1);
            }

            if (tab == UserCenterTab.Billing && IsLoaded && !billingRequestsStarted) {
                billingRequestsStarted = true;
                LoadBillingHistory(1);
            }
        }

        /// <summary>
        /// Active tabs use two theme brushes for background and text; inactive tabs get a
        /// transparent background and another theme brush for text.
        /// </summary>
        private static void ApplyTabAppearance(Button button, bool active) {
            if (button == null) {
                return;
            }

            button.Background = active
                ? ThemeUtils.getSolidColorBrush("SCB_2")
                : Brushes.Transparent;
            button.Foreground = active
                ? ThemeUtils.getSolidColorBrush("SCB_17")
                : ThemeUtils.getSolidColorBrush("SCB_3");
        }

        private void Btn_PointsTab_Click(object sender, RoutedEventArgs e) {
            SelectTab(UserCenterTab.Points);
        }

        private void Btn_UsageTab_Click(object sender, RoutedEventArgs e) {
            SelectTab(UserCenterTab.Usage);
        }

        private void Btn_BillingTab_Click(object sender, RoutedEventArgs e) {
            SelectTab(UserCenterTab.Billing);
        }

        /// <summary>
        /// An empty hash makes buildPricingUrl return the plain pricing page.
        /// </summary>
        private void Btn_OpenBillingTab_Click(object sender, RoutedEventArgs e) {
            openPricing(string.Empty);
        }

        /// <summary>
        /// Shows the loader, fetches status, then parses and renders it. Force lets a retry or
        /// post-action refresh start even while a load is flagged, and the version check drops the
        /// older reply.
        /// </summary>
        private void LoadSubscriptionStatus(bool force = false) {
            if (subscriptionLoading && !force) {
                return;
            }

            subscriptionLoading = true;
            int requestVersion = ++subscriptionRequestVersion;
            B_SubscriptionLoading.Visibility = Visibility.Visible;
            B_SubscriptionError.Visibility = Visibility.Collapsed;
            B_SubscriptionCancelConfirm.Visibility = Visibility.Collapsed;
            // An already-rendered card stays visible during a refresh; it is hidden only when
            // there is nothing to show yet.
            if (subscriptionStatus == null) {
                B_SubscriptionCard.Visibility = Visibility.Collapsed;
            }

            accountBillingAPI.GetSubscriptionStatus(resp => {
                // A stale reply leaves the loading flag and spinner alone, because the newer
                // request owns them.
                if (requestVersion != subscriptionRequestVersion) {
                    return;
                }
                subscriptionLoading = false;
                B_SubscriptionLoading.Visibility = Visibility.Collapsed;
                // A failed call or a missing data object hides the card and shows the load error,
                // but keeps any previously parsed subscriptionStatus.
                if (!IsSuccessfulResponse(resp)) {
                    B_SubscriptionCard.Visibility = Visibility.Collapsed;
                    ShowSubscriptionError(LanguageManager.GetString("UserCenter_SubscriptionLoadFailed"));
                    return;
                }

                JObject data = resp.GetJObject("data");
                if (data == null) {
                    B_SubscriptionCard.Visibility = Visibility.Collapsed;
                    ShowSubscriptionError(LanguageManager.GetString("UserCenter_SubscriptionLoadFailed"));
                    return;
                }
                subscriptionStatus = ParseSubscriptionStatus(data);
                RenderSubscriptionStatus();
            });
        }

        /// <summary>
        /// Several fields accept either of two server key names, the first present one winning.
        /// Missing or unparsable values fall back to false, empty, or 0.
        /// </summary>
        private static SubscriptionStatusData ParseSubscriptionStatus(JObject data) {
            return new SubscriptionStatusData {
                HasSubscription = ReadBool(data, "has_sub", "has_subscription"),
                Status = ReadString(data, "status"),
                CancelAtPeriodEnd = ReadBool(data, "cancel_at_period_end"),
                CurrentPeriodEnd = ReadLong(data, "current_period_end"),
                SubscriptionType = ReadString(data, "sub_type", "subscription_type"),
                PlanScore = ReadInt(data, "plan_score"),
                PlanFee = ReadDouble(data, "plan_fee"),
                CanCancel = ReadBool(data, "can_cancel"),
                CanResume = ReadBool(data, "can_resume")
            };
        }

        /// <summary>
        /// Resets every subscription panel to the card-only state and restores the default border
        /// before deciding the content, so a repeat render never keeps stale state.
        /// </summary>
        private void RenderSubscriptionStatus() {
            B_SubscriptionLoading.Visibility = Visibility.Collapsed;
            B_SubscriptionError.Visibility = Visibility.Collapsed;
            B_SubscriptionCard.Visibility = Visibility.Visible;
            B_SubscriptionCancelConfirm.Visibility = Visibility.Collapsed;
            B_SubscriptionCard.BorderBrush = ThemeUtils.getSolidColorBrush("SCB_13");

            // No status, or has_sub false, shows only the no-subscription text and hides both
            // action buttons.
            if (subscriptionStatus == null || !subscriptionStatus.HasSubscription) {
                TB_SubscriptionPlanName.Text = LanguageManager.GetString("UserCenter_NoActiveSubscription");
                TB_SubscriptionStatus.Text = string.Empty;
                TB_SubscriptionMeta.Text = string.Empty;
                Btn_CancelSubscription.Visibility = Visibility.Collapsed;
                Btn_ResumeSubscription.Visibility = Visibility.Collapsed;
                return;
            }

            TB_SubscriptionPlanName.Text = GetSubscriptionPlanName(subscriptionStatus.SubscriptionType);
            TB_SubscriptionStatus.Text = GetSubscriptionStatusText(subscriptionStatus);
            // Score and fee are formatted in the UI culture; for example, score 5000 and fee 9.9
            // give "5,000" and "9.9", and fee 10 gives "10".
            string meta = LanguageManager.GetString(
                "UserCenter_SubscriptionPlanMeta",
                subscriptionStatus.PlanScore.ToString("N0", GetUiCulture()),
                subscriptionStatus.PlanFee.ToString("0.##", GetUiCulture()));
            // A period end of 0 or less adds no date. Otherwise the date is labelled as the access
            // end when cancellation is scheduled, or as the next billing date.
            if (subscriptionStatus.CurrentPeriodEnd > 0) {
                string date = FormatAccountDate(subscriptionStatus.CurrentPeriodEnd);
                string key = subscriptionStatus.CancelAtPeriodEnd
                    ? "UserCenter_AccessUntilFormat"
                    : "UserCenter_NextBillingFormat";
                meta += " · " + LanguageManager.GetString(key, date);
            }
            TB_SubscriptionMeta.Text = meta;
            Btn_CancelSubscription.Visibility = subscriptionStatus.CanCancel
                ? Visibility.Visible : Visibility.Collapsed;
            Btn_ResumeSubscription.Visibility = subscriptionStatus.CanResume
                ? Visibility.Visible : Visibility.Collapsed;
            // The past_due status swaps the card border for a fixed RGB brush in place of the
            // theme color.
            if (string.Equals(subscriptionStatus.Status, "past_due", StringComparison.OrdinalIgnoreCase)) {
                B_SubscriptionCard.BorderBrush = new SolidColorBrush(Color.FromRgb(245, 166, 35));
            }
        }

        /// <summary>
        /// Known plan codes are matched case-insensitively to localized names. Any other non-blank
        /// code is shown as-is, and a blank or null code gets the fallback text.
        /// </summary>
        private static string GetSubscriptionPlanName(string subscriptionType) {
            switch ((subscriptionType ?? string.Empty).ToLowerInvariant()) {
                case "plan1":
                    return LanguageManager.GetString("UserCenter_Plan1Name");
                case "plan2":
                    return LanguageManager.GetString("UserCenter_Plan2Name");
                case "plan3":
                    return LanguageManager.GetString("UserCenter_Plan3Name");
                case "plan4":
                    return LanguageManager.GetString("UserCenter_Plan4Name");
            }
            return string.IsNullOrWhiteSpace(subscriptionType)
                ? LanguageManager.GetString("UserCenter_PlanFallback")
                : subscriptionType;
        }

        /// <summary>
        /// A scheduled cancellation takes priority over the raw status. Unknown statuses are shown
        /// inside a localized template, with a dash when blank.
        /// </summary>
        private static string GetSubscriptionStatusText(SubscriptionStatusData status) {
            if (status.CancelAtPeriodEnd) {
                return LanguageManager.GetString("UserCenter_StatusCancelScheduled");
            }
            switch ((status.Status ?? string.Empty).ToLowerInvariant()) {
                case "active":
                    return LanguageManager.GetString("UserCenter_StatusActive");
                case "trialing":
                    return LanguageManager.GetString("UserCenter_StatusTrialing");
                case "past_due":
                    return LanguageManager.GetString("UserCenter_StatusPastDue");
                case "canceled":
                    return LanguageManager.GetString("UserCenter_StatusCanceled");
            }
            return LanguageManager.GetString("UserCenter_StatusUnknown",
                string.IsNullOrWhiteSpace(status.Status) ? "—" : status.Status);
        }

        /// <summary>
        /// Forced so a retry works even if the earlier request never cleared the loading flag.
        /// </summary>
        private void Btn_RetrySubscription_Click(object sender, RoutedEventArgs e) {
            LoadSubscriptionStatus(true);
        }

        /// <summary>
        /// Only opens the confirmation box with the period end date; nothing is sent until the
        /// confirm button is pressed.
        /// </summary>
        private void Btn_CancelSubscription_Click(object sender, RoutedEventArgs e) {
            if (subscriptionStatus == null || !subscriptionStatus.CanCancel) {
                return;
            }
            TB_SubscriptionCancelConfirm.Text = LanguageManager.GetString(
                "UserCenter_CancelConfirmFormat",
                FormatAccountDate(subscriptionStatus.CurrentPeriodEnd));
            B_SubscriptionCancelConfirm.Visibility = Visibility.Visible;
        }

        private void Btn_KeepSubscription_Click(object sender, RoutedEventArgs e) {
            B_SubscriptionCancelConfirm.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Buttons are locked during the call. On success the confirm box closes, a success message
        /// shows, and both subscription status and the main window's user info are reloaded.
        /// </summary>
        private void Btn_ConfirmCancelSubscription_Click(object sender, RoutedEventArgs e) {
            if (subscriptionActionBusy) {
                return;
            }
            SetSubscriptionActionBusy(true);
            B_SubscriptionError.Visibility = Visibility.Collapsed;
            accountBillingAPI.CancelSubscription(resp => {
                // Unlocks before checking the result, so the buttons come back on both success and
                // failure.
                SetSubscriptionActionBusy(false);
                if (!IsSuccessfulResponse(resp)) {
                    ShowSubscriptionError(LanguageManager.GetString("UserCenter_SubscriptionActionFailed"));
                    return;
                }
                B_SubscriptionCancelConfirm.Visibility = Visibility.Collapsed;
                MessageBoxUtils.Success(LanguageManager.GetString("UserCenter_SubscriptionUpdated"));
                RefreshSubscriptionAndUserInfo();
            });
        }

        /// <summary>
        /// Same flow as cancellation, without the confirm box; the resume button is visible only
        /// when the server reports can_resume.
        /// </summary>
        private void Btn_ResumeSubscription_Click(object sender, RoutedEventArgs e) {
            if (subscriptionActionBusy) {
                return;
            }
            SetSubscriptionActionBusy(true);
            B_SubscriptionError.Visibility = Visibility.Collapsed;
            accountBillingAPI.ResumeSubscription(resp => {
                SetSubscriptionActionBusy(false);
                if (!IsSuccessfulResponse(resp)) {
                    ShowSubscriptionError(LanguageManager.GetString("UserCenter_SubscriptionActionFailed"));
                    return;
                }
                MessageBoxUtils.Success(LanguageManager.GetString("UserCenter_SubscriptionUpdated"));
                RefreshSubscriptionAndUserInfo();
            });
        }

        /// <summary>
        /// Toggles all four subscription action buttons together with the busy flag, so no second
        /// action can start mid-request.
        /// </summary>
        private void SetSubscriptionActionBusy(bool busy) {
            subscriptionActionBusy = busy;
            Btn_CancelSubscription.IsEnabled = !busy;
            Btn_ResumeSubscription.IsEnabled = !busy;
            Btn_KeepSubscription.IsEnabled = !busy;
            Btn_ConfirmCancelSubscription.IsEnabled = !busy;
        }

        /// <summary>
        /// Forced because the action's reply may arrive while an earlier status load is still
        /// flagged.
        /// </summary>
        private void RefreshSubscriptionAndUserInfo() {
            LoadSubscriptionStatus(true);
            mainWindow?.initUserInfo(true);
        }

        private void ShowSubscriptionError(string message) {
            TB_SubscriptionError.Text = message;
            B_SubscriptionError.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Requests one page of point-usage records. Page numbers below 1 and calls made while a
        /// load is pending are ignored, so Prev and Next cannot stack requests.
        /// </summary>
        private void LoadUsageHistory(int page) {
            if (usageLoading || page < 1) {
                return;
            }

            usageLoading = true;
            int requestVersion = ++usageRequestVersion;
            usagePage = page;
            B_UsageLoading.Visibility = Visibility.Visible;
            B_UsageError.Visibility = Visibility.Collapsed;
            B_UsageEmpty.Visibility = Visibility.Collapsed;
            G_UsagePagination.Visibility = Visibility.Collapsed;
            // The list is emptied before the request, so a failed or stale reply leaves no rows
            // from the previous page.
            ScoreConsumptionRecords.Clear();

            scoreDetailsAPI.GetConsumptionRecords(page, UsagePageSize, resp => {
                if (requestVersion != usageRequestVersion) {
                    return;
                }
                usageLoading = false;
                B_UsageLoading.Visibility = Visibility.Collapsed;

                if (!IsSuccessfulResponse(resp)) {
                    ShowUsageError(LanguageManager.GetString("UserCenter_UsageLoadFailed"));
                    return;
                }

                JObject consume = resp.GetJObject("data.consume");
                if (consume == null) {
                    ShowUsageError(LanguageManager.GetString("UserCenter_UsageLoadFailed"));
                    return;
                }

                // A missing or non-array list is treated as empty, which then shows the empty
                // state.
                JArray items = consume["list"] as JArray ?? new JArray();
                foreach (JObject item in items.Children<JObject>()) {
                    ScoreConsumptionRecords.Add(ParseConsumptionRecord(item));
                }

                // Negative totals clamp to 0. Pages are rounded up with a minimum of 1: a total of
                // 23 with 10 per page gives ceil(2.3) = 3, and a total of 0 gives 1.
                usageTotal = Math.Max(0, ReadInt(consume, "total"));
                usageTotalPages = Math.Max(
                    1,
                    (int)Math.Ceiling(usageTotal / (double)UsagePageSize));
                B_UsageEmpty.Visibility = ScoreConsumptionRecords.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                UpdateUsagePagination();
            });
        }

        /// <summary>
        /// The title comes from the first present key among reason, memo and title. The date
        /// prefers a server-formatted string and falls back to formatting a Unix seconds timestamp.
        /// </summary>
        private static ScoreConsumptionData ParseConsumptionRecord(JObject item) {
            string title = ReadString(item, "reason", "memo", "title");
            if (string.IsNullOrWhiteSpace(title)) {
                title = LanguageManager.GetString("UserCenter_UsageItemFallback");
            }

            string dateText = ReadString(item, "add_time_str", "createtime");
            if (string.IsNullOrWhiteSpace(dateText)) {
                dateText = FormatAccountDateTime(ReadLong(item, "add_time", "create_time"));
            }

            // Consumption is always shown as a minus amount whatever the stored sign, so 150 and
            // -150 both become "-150". The cast to long keeps Math.Abs from overflowing on
            // int.MinValue.
            int score = ReadInt(item, "score");
            return new ScoreConsumptionData {
                Title = title,
                DateText = dateText,
                Score = score,
                ScoreText = "-" + Math.Abs((long)score).ToString("N0", GetUiCulture())
            };
        }

        /// <summary>
        /// Buttons stay disabled while a load is pending. The page label reads "page of total", and
        /// the whole pager is hidden when the server reports no records.
        /// </summary>
        private void UpdateUsagePagination() {
            Btn_UsagePrev.IsEnabled = !usageLoading && usagePage > 1;
            Btn_UsageNext.IsEnabled = !usageLoading && usagePage < usageTotalPages;
            TB_UsagePage.Text = LanguageManager.GetString(
                "UserCenter_PageOfFormat", usagePage, usageTotalPages);
            G_UsagePagination.Visibility = usageTotal > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Retries the page that failed, since LoadUsageHistory set usagePage before the request.
        /// </summary>
        private void Btn_RetryUsage_Click(object sender, RoutedEventArgs e) {
            LoadUsageHistory(usagePage);
        }

        private void Btn_UsagePrev_Click(object sender, RoutedEventArgs e) {
            if (usagePage > 1) {
                LoadUsageHistory(usagePage - 1);
            }
        }

        private void Btn_UsageNext_Click(object sender, RoutedEventArgs e) {
            if (usagePage < usageTotalPages) {
                LoadUsageHistory(usagePage + 1);
            }
        }

        private void ShowUsageError(string message) {
            TB_UsageError.Text = message;
            B_UsageError.Visibility = Visibility.Visible;
            B_UsageEmpty.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Same pattern as the usage loader, but the server reports only whether more pages exist.
        /// Each record gets its display text computed before it is added to the bound list.
        /// </summary>
        private void LoadBillingHistory(int page) {
            if (invoiceLoading || page < 1) {
                return;
            }

            invoiceLoading = true;
            int requestVersion = ++invoiceRequestVersion;
            billingPage = page;
            B_BillingLoading.Visibility = Visibility.Visible;
            B_BillingError.Visibility = Visibility.Collapsed;
            B_BillingEmpty.Visibility = Visibility.Collapsed;
            G_BillingPagination.Visibility = Visibility.Collapsed;
            BillingRecords.Clear();

            accountBillingAPI.GetInvoices(page, resp => {
                if (requestVersion != invoiceRequestVersion) {
                    return;
                }
                invoiceLoading = false;
                B_BillingLoading.Visibility = Visibility.Collapsed;

                if (!IsSuccessfulResponse(resp)) {
                    ShowBillingError(LanguageManager.GetString("UserCenter_BillingLoadFailed"));
                    return;
                }

                JObject data = resp.GetJObject("data");
                if (data == null) {
                    ShowBillingError(LanguageManager.GetString("UserCenter_BillingLoadFailed"));
                    return;
                }

                JArray items = data["list"] as JArray ?? new JArray();
                foreach (JObject item in items.Children<JObject>()) {
                    BillingRecordData record = ParseBillingRecord(item);
                    UpdateBillingRecordDisplay(record);
                    BillingRecords.Add(record);
                }
                // A missing has_more reads as false, which disables Next and, on page 1, hides the
                // pager.
                billingHasMore = ReadBool(data, "has_more");
                B_BillingEmpty.Visibility = BillingRecords.Count == 0
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                UpdateBillingPagination();
            });
        }

        /// <summary>
        /// Maps one invoice object to a record. Missing fields default to empty, 0 or false, and a
        /// blank document_id later blocks view and download.
        /// </summary>
        private static BillingRecordData ParseBillingRecord(JObject item) {
            return new BillingRecordData {
                DocumentId = ReadString(item, "document_id"),
                OrderNo = ReadString(item, "order_no"),
                AmountPaid = ReadDouble(item, "amount_paid"),
                Currency = ReadString(item, "currency"),
                DocumentKind = ReadString(item, "document_kind"),
                PaidTime = ReadLong(item, "paid_time"),
                CanView = ReadBool(item, "can_view"),
                CanDownloadPdf = ReadBool(item, "can_download_pdf"),
            };
        }

        /// <summary>
        /// Builds the amount and date text in the UI culture; for example, currency "usd" and
        /// amount 12.5 give "USD 12.50". It is rerun for every record on language change.
        /// </summary>
        private static void UpdateBillingRecordDisplay(BillingRecordData record) {
            string currency = (record.Currency ?? string.Empty).ToUpperInvariant();
            string amount = record.AmountPaid.ToString("N2", GetUiCulture());
            record.AmountText = string.IsNullOrEmpty(currency) ? amount : currency + " " + amount;
            record.DateText = FormatAccountDate(record.PaidTime);
        }

        /// <summary>
        /// The pager appears only past page 1 or when more pages exist, and the label shows just
        /// the current page number.
        /// </summary>
        private void UpdateBillingPagination() {
            Btn_BillingPrev.IsEnabled = !invoiceLoading && billingPage > 1;
            Btn_BillingNext.IsEnabled = !invoiceLoading && billingHasMore;
            TB_BillingPage.Text = LanguageManager.GetString("UserCenter_PageFormat", billingPage);
            G_BillingPagination.Visibility = billingPage > 1 || billingHasMore
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void Btn_RetryBilling_Click(object sender, RoutedEventArgs e) {
            LoadBillingHistory(billingPage);
        }

        private void Btn_BillingPrev_Click(object sender, RoutedEventArgs e) {
            if (billingPage > 1) {
                LoadBillingHistory(billingPage - 1);
            }
        }

        private void Btn_BillingNext_Click(object sender, RoutedEventArgs e) {
            if (billingHasMore) {
                LoadBillingHistory(billingPage + 1);
            }
        }

        /// <summary>
        /// The action string is sent to the server to choose which document URL is returned.
        /// </summary>
        private void Btn_ViewBillingDocument_Click(object sender, RoutedEventArgs e) {
            OpenBillingDocument(sender as Button, "view");
        }

        private void Btn_DownloadBillingDocument_Click(object sender, RoutedEventArgs e) {
            OpenBillingDocument(sender as Button, "download_pdf");
        }

        /// <summary>
        /// The row's record comes from the button's DataContext. The server returns a URL, which is
        /// opened in the browser only if it passes the URL filter.
        /// </summary>
        private void OpenBillingDocument(Button button, string action) {
            BillingRecordData record = button?.DataContext as BillingRecordData;
            if (record == null || string.IsNullOrWhiteSpace(record.DocumentId)) {
                return;
            }

            // Disabling the clicked button blocks repeat clicks for that row until the reply
            // arrives, whether it succeeds or fails.
            button.IsEnabled = false;
            B_BillingError.Visibility = Visibility.Collapsed;
            accountBillingAPI.GetBillingDocumentUrl(record.DocumentId, action, resp => {
                button.IsEnabled = true;
                if (!IsSuccessfulResponse(resp)) {
                    ShowBillingError(LanguageManager.GetString("UserCenter_BillingDocumentFailed"));
                    return;
                }
                string url = resp.GetString("data.url");
                // A missing or rejected URL shows the same error as a failed request.
                if (!IsAllowedBillingDocumentUrl(url)) {
                    ShowBillingError(LanguageManager.GetString("UserCenter_BillingDocumentFailed"));
                    return;
                }
                ProcessUtils.OpenBrowser(url);
            });
        }

        private void ShowBillingError(string message) {
            TB_BillingError.Text = message;
            B_BillingError.Visibility = Visibility.Visible;
            B_BillingEmpty.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Accepts only an absolute https URL with no user-info part and port 443, whose host
        /// exactly matches one of two fixed names, ignoring case.
        /// </summary>
        private static bool IsAllowedBillingDocumentUrl(string url) {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) {
                return false;
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)) {
                return false;
            }
            if (!string.IsNullOrEmpty(uri.UserInfo)) {
                return false;
            }
            if (!uri.IsDefaultPort && uri.Port != 443) {
                return false;
            }

            string host = uri.DnsSafeHost;
            return string.Equals(host, "invoice.stripe.com", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "pay.stripe.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null response counts as a failure. Otherwise IsError is given a check that flags any
        /// code other than 1, and the response succeeds only when IsError returns false.
        /// </summary>
        private static bool IsSuccessfulResponse(ResponseData resp) {
            return resp != null && !resp.IsError(r => r.GetInt("code") != 1);
        }

        /// <summary>
        /// Tries each name in order with case-insensitive lookup and returns the first key present.
        /// A key whose value is JSON null still counts, so it wins over later names.
        /// </summary>
        private static JToken FindToken(JObject data, params string[] names) {
            if (data == null || names == null) {
                return null;
            }
            foreach (string name in names) {
                JToken value;
                if (data.TryGetValue(name, StringComparison.OrdinalIgnoreCase, out value)) {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// JSON null and missing keys both give an empty string; other tokens use their ToString
        /// text.
        /// </summary>
        private static string ReadString(JObject data, params string[] names) {
            JToken token = FindToken(data, names);
            return token != null && token.Type != JTokenType.Null ? token.ToString() : string.Empty;
        }

        /// <summary>
        /// Booleans are read directly and integers are true when non-zero. Strings are parsed as
        /// "true" or "false" first, then as integers, so "1" gives true and "abc" gives false.
        /// </summary>
        private static bool ReadBool(JObject data, params string[] names) {
            JToken token = FindToken(data, names);
            if (token == null || token.Type == JTokenType.Null) {
                return false;
            }
            if (token.Type == JTokenType.Boolean) {
                return token.Value<bool>();
            }
            if (token.Type == JTokenType.Integer) {
                return token.Value<long>() != 0;
            }
            bool boolValue;
            if (bool.TryParse(token.ToString(), out boolValue)) {
                return boolValue;
            }
            long intValue;
            return long.TryParse(token.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)
                && intValue != 0;
        }

        /// <summary>
        /// Parses the token text with invariant culture. Missing, null, non-numeric or out-of-range
        /// values give 0.
        /// </summary>
        private static int ReadInt(JObject data, params string[] names) {
            JToken token = FindToken(data, names);
            if (token == null || token.Type == JTokenType.Null) {
                return 0;
            }
            int value;
            return int.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                ? value : 0;
        }

        /// <summary>
        /// Same rules as ReadInt with a 64-bit range; used for Unix second timestamps.
        /// </summary>
        private static long ReadLong(JObject data, params string[] names) {
            JToken token = FindToken(data, names);
            if (token == null || token.Type == JTokenType.Null) {
                return 0;
            }
            long value;
            return long.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                ? value : 0L;
        }

        /// <summary>
        /// Invariant parsing, so "9.90" reads as 9.9 whatever the system locale; anything
        /// unparsable gives 0.
        /// </summary>
        private static double ReadDouble(JObject data, params string[] names) {
            JToken token = FindToken(data, names);
            if (token == null || token.Type == JTokenType.Null) {
                return 0;
            }
            double value;
            return double.TryParse(token.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out value)
                ? value : 0;
        }

        /// <summary>
        /// Treats the value as Unix seconds and converts it to local time. Zero, negative and
        /// out-of-range values all show a dash; Chinese uses a numeric year-month-day pattern, and
        /// other languages an abbreviated month name.
        /// </summary>
        private static string FormatAccountDate(long timestamp) {
            if (timestamp <= 0) {
                return "—";
            }
            try {
                DateTime localTime = DateTimeOffset.FromUnixTimeSeconds(timestamp).ToLocalTime().DateTime;
                return LanguageManager.CurrentLanguage == "zh-CN"
                    ? localTime.ToString("yyyy-MM-dd", GetUiCulture())
                    : localTime.ToString("MMM d, yyyy", GetUiCulture());
            } catch (ArgumentOutOfRangeException) {
                return "—";
            }
        }

        /// <summary>
        /// Same as FormatAccountDate with hours and minutes added, in 24-hour form.
        /// </summary>
        private static string FormatAccountDateTime(long timestamp) {
            if (timestamp <= 0) {
                return "—";
            }
            try {
                DateTime localTime = DateTimeOffset.FromUnixTimeSeconds(timestamp).ToLocalTime().DateTime;
                return LanguageManager.CurrentLanguage == "zh-CN"
                    ? localTime.ToString("yyyy-MM-dd HH:mm", GetUiCulture())
                    : localTime.ToString("MMM d, yyyy HH:mm", GetUiCulture());
            } catch (ArgumentOutOfRangeException) {
                return "—";
            }
        }

        /// <summary>
        /// Only Chinese or US English formatting is used; every other language falls back to en-US.
        /// </summary>
        private static CultureInfo GetUiCulture() {
            return CultureInfo.GetCultureInfo(
                LanguageManager.CurrentLanguage == "zh-CN" ? "zh-CN" : "en-US");
        }

        /// <summary>
        /// Re-selecting the visible tab on each load is what starts its first request, because
        /// IsLoaded is now true and Unloaded may have cleared the started flags.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e) {
            if (!eventHandlersAttached) {
                MsgBroadcaster.MsgReceived += MsgBroadcaster_MsgReceived;
                LanguageManager.LanguageChanged += LanguageManager_LanguageChanged;
                eventHandlersAttached = true;
            }
            UserCenterTab activeTab = SV_UsageContent.Visibility == Visibility.Visible
                ? UserCenterTab.Usage
                : SV_BillingContent.Visibility == Visibility.Visible
                    ? UserCenterTab.Billing
                    : UserCenterTab.Points;
            SelectTab(activeTab);
        }

        /// <summary>
        /// Bumping the versions makes any reply still in flight return without touching the UI.
        /// Clearing the loading and started flags lets the next Loaded fetch again.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e) {
            if (!eventHandlersAttached) {
                return;
            }
            MsgBroadcaster.MsgReceived -= MsgBroadcaster_MsgReceived;
            LanguageManager.LanguageChanged -= LanguageManager_LanguageChanged;
            eventHandlersAttached = false;

            subscriptionRequestVersion++;
            usageRequestVersion++;
            invoiceRequestVersion++;
            subscriptionLoading = false;
            usageLoading = false;
            invoiceLoading = false;
            subscriptionRequestStarted = false;
            usageRequestStarted = false;
            billingRequestsStarted = false;
        }

        /// <summary>
        /// Re-resolves every localized string held in code: check-in text and tiles, plan tiles,
        /// points, the subscription card if one is parsed, billing amounts and dates, and both
        /// pager labels.
        /// </summary>
        private void LanguageManager_LanguageChanged() {
            updateConSignDays();
            initSignList();
            initUserPlanList();
            OnPropertyChanged(nameof(PointsDisplay));
            if (subscriptionStatus != null) {
                RenderSubscriptionStatus();
            }
            foreach (BillingRecordData record in BillingRecords) {
                UpdateBillingRecordDisplay(record);
            }
            UpdateUsagePagination();
            UpdateBillingPagination();
        }
        /// <summary>
        /// Reloads local user info whenever any sender broadcasts an UpdateUserInfo action,
        /// including this control's own check-in handler.
        /// </summary>
        private void MsgBroadcaster_MsgReceived(object sender, MsgBroadcaster.MsgEventArgs e) { 
            if (e.Data.Action.Equals(MsgBroadcastAction.UpdateUserInfo)) {
                this.updateUserInfo();               
            }    
        }

        /// <summary>
        /// Opens the pricing page scrolled to the clicked tile's plan hash, such as "monthly".
        /// </summary>
        private void G_ScoreItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if ((sender as Grid)?.DataContext is RechargeOptionData item) {
                openPricing(item.PlanHash);
            }
        }

        /// <summary>
        /// Calls the server only when item.setSigned(true, true) returns true. On success it stores
        /// the returned score, adds one to the consecutive-day count, saves the config and
        /// broadcasts a user-info update.
        /// </summary>
        private void G_SignItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            if ((sender as Grid)?.DataContext is SignInInfo item) {
                if (!item.setSigned(true, true)) {
                    return;
                }
                serverAPI.sign_score(resp => {
                    if (!resp.IsError(r => r.GetInt("code") != 1)) {
                        int levelScore = resp.GetInt("msg.score");
                        MessageBoxUtils.Success(resp.GetString("msg.msg"));
                        Config.get().UserBaseInfo.setLevelScore(levelScore, levelScore);
                        Config.get().UserBaseInfo.ConSignDays++;
                        this.updateConSignDays();
                        Config.save();
                        MsgBroadcaster.UpdateUserInfoEvent();
                    } else {
                        MessageBoxUtils.Error(resp.GetErrorInfo());
                    }
                });
            }
        }
        /// <summary>
        /// Only shows the confirmation box; logout happens on confirm.
        /// </summary>
        private void G_ExitLogin_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            B_ExitConfirmBox.Visibility = Visibility.Visible;
        }

        private void Btn_CancelExit_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            B_ExitConfirmBox.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The box is hidden before logout, and logout is skipped if doInit has not supplied a main
        /// window.
        /// </summary>
        private void Btn_ConfirmExit_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            B_ExitConfirmBox.Visibility = Visibility.Collapsed;
            this.mainWindow?.logout();
        }

        /// <summary>
        /// Opens a relative page in an in-app browser window of fixed size.
        /// </summary>
        private void Run_UserAgree_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            SysUtils.OpenBrowserWindow("/agree.html", 450, 800);
        }

        private void Run_UserPolicy_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            SysUtils.OpenBrowserWindow("/policy.html", 450, 800);
        }

        /// <summary>
        /// Adds the language prefix for Chinese and an optional fragment; for example, zh-CN with
        /// "monthly" gives the base URL plus "/zh/pricing#monthly".
        /// </summary>
        private string buildPricingUrl(string hash) {
            string langPrefix = LanguageManager.CurrentLanguage == "zh-CN" ? "/zh" : "";
            string url = ServerAPI.getServerBaseUrl() + langPrefix + "/pricing";
            if (!string.IsNullOrEmpty(hash)) {
                return url + "#" + hash;
            }
            return url;
        }

        private void openPricing(string hash) {
            ProcessUtils.OpenBrowser(buildPricingUrl(hash));
        }

        /// <summary>
        /// Each click opens a new, non-modal contact window owned by the stored main window.
        /// </summary>
        private void G_QuestionFeedback_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            ContactWindow contactWindow = new ContactWindow(mainWindow);
            contactWindow.Show();
        }
        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The three content panels that SelectTab switches between.
        /// </summary>
        private enum UserCenterTab {
            Points,
            Usage,
            Billing
        }
    }
}
