using System.Windows;
using System.Windows.Controls;
using AIDesktopTools.Utils;

namespace AIDesktopTools.Modules.Dialogs
{
    /// <summary>
    /// Simple prompt dialog for AI Canvas image generation.
    /// Returns the prompt text and selected resolution.
    /// </summary>
    public partial class CanvasPromptDialog : Window
    {
        /// <summary>Gets the user-entered prompt text, or null if cancelled.</summary>
        public string PromptText { get; private set; }

        /// <summary>Gets the selected resolution string ("1K", "2K", or "4K"). Defaults to "2K".</summary>
        public string SelectedResolution { get; private set; } = "2K";

        /// <summary>Initializes a new instance of the <see cref="CanvasPromptDialog"/> class.</summary>
        public CanvasPromptDialog()
        {
            InitializeComponent();

            // Auto-focus on the text box when the dialog opens
            Loaded += (s, e) => TB_Prompt.Focus();
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Btn_Generate_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input trims to empty and is rejected; a null Text stays null and is
            // rejected as well.
            PromptText = TB_Prompt.Text?.Trim();

            if (string.IsNullOrEmpty(PromptText))
            {
                MessageBox.Show(AIDesktopTools.Utils.LanguageManager.GetString("Canvas_InputPrompt"), AIDesktopTools.Utils.LanguageManager.GetString("Common_Hint"),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TB_Prompt.Focus();
                return;
            }

            // Determine selected resolution
            if (RB_1K.IsChecked == true)
                SelectedResolution = "1K";
            else if (RB_2K.IsChecked == true)
                SelectedResolution = "2K";
            else if (RB_4K.IsChecked == true)
                SelectedResolution = "4K";

            // Setting DialogResult on a dialog opened with ShowDialog already closes it.
            DialogResult = true;
            Close();
        }
    }
}
