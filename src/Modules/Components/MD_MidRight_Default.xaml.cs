/*
 * Default bottom bar with a run button and a save button, both calling into the MoreDetail that
 * doInit binds once. The save button has two modes. Normally it calls
 * moreDetail.doSaveImage(true). After SetDxfSaveMode it runs the supplied action instead and shows
 * the DXF label, until ResetSaveMode restores the image label and behaviour.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// Default bottom bar without ComboBox
    /// </summary>
    public partial class MD_MidRight_Default : UserControl, INotifyPropertyChanged
    {
        private MoreDetail moreDetail;
        /// <summary>
        /// Set by SetDxfSaveMode and cleared by ResetSaveMode; when non-null it replaces the image
        /// save on click.
        /// </summary>
        private Action dxfSaveAction;

        public void doInit(MoreDetail moreDetail)
        {
            // Later calls are ignored, so the first MoreDetail passed stays in use.
            if (!this.isFirstInit)
            {
                return;
            }
            this.moreDetail = moreDetail;
            isFirstInit = false;
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        private bool isFirstInit = true;

        public MD_MidRight_Default()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        #region Events

        private void Btn_SaveImage_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The DXF action takes precedence; returning here skips the image save entirely.
            if (dxfSaveAction != null)
            {
                dxfSaveAction.Invoke();
                return;
            }

            moreDetail.doSaveImage(true);
        }

        public void SetDxfSaveMode(Action saveAction)
        {
            dxfSaveAction = saveAction;
            Btn_SaveImage.Content = LanguageManager.GetString("Img2DXF_SaveDxf");
        }

        public void ResetSaveMode()
        {
            dxfSaveAction = null;
            Btn_SaveImage.Content = LanguageManager.GetString("Edit_SaveImage");
        }

        private void Btn_Run_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            moreDetail.doRun();
        }

        #endregion

        #region Public Methods

        public void triggerHideSaveImgBtn(bool isHide)
        {
            if (isHide)
            {
                // Hiding gives column 0 the whole row and collapses column 1 to zero width;
                // showing gives both columns a fixed width of 110 and centres the run button.
                this.G_OpBtn.ColumnDefinitions[0].Width = new System.Windows.GridLength(1, GridUnitType.Star);
                this.G_OpBtn.ColumnDefinitions[1].Width = new System.Windows.GridLength(0);
                this.Btn_Run.HorizontalAlignment = HorizontalAlignment.Stretch;
            }
            else
            {
                this.G_OpBtn.ColumnDefinitions[0].Width = new System.Windows.GridLength(110);
                this.G_OpBtn.ColumnDefinitions[1].Width = new System.Windows.GridLength(110);
                this.Btn_Run.HorizontalAlignment = HorizontalAlignment.Center;
            }
        }

        public void Trigger_Update_Btn_Run_Status(bool isRunning)
        {
            // Button text, enabled state and moreDetail.isAPIWorking are switched together inside
            // SysUtils.RunOnMain; this bar has no selectors to lock.
            SysUtils.RunOnMain(() =>
            {
                if (isRunning)
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_Running");
                    Btn_Run.IsEnabled = false;
                    moreDetail.isAPIWorking = true;
                }
                else
                {
                    Btn_Run.Content = LanguageManager.GetString("Edit_StartRun");
                    Btn_Run.IsEnabled = true;
                    moreDetail.isAPIWorking = false;
                }
            });
        }

        #endregion
    }
}
