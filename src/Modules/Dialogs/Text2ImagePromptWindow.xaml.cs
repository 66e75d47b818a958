/*
 * Lets the user edit a prompt, starting from the given text, with a reset to the default prompt.
 * PromptText is replaced only on Save, so cancelling leaves the initial text.
 */
using System.Windows;

namespace AIDesktopTools.Modules.Dialogs
{
    public partial class Text2ImagePromptWindow : Window
    {
        private readonly string defaultPrompt;

        public string PromptText { get; private set; }

        public Text2ImagePromptWindow(string initialText, string defaultPrompt)
        {
            InitializeComponent();

            this.defaultPrompt = defaultPrompt ?? string.Empty;
            PromptText = initialText ?? string.Empty;

            TB_PromptEditor.Text = PromptText;
            // The caret is put at the end so typing appends to the existing prompt.
            TB_PromptEditor.CaretIndex = TB_PromptEditor.Text.Length;
            TB_PromptEditor.Focus();
        }

        private void Btn_ResetDefault_Click(object sender, RoutedEventArgs e)
        {
            // Reset only changes the editor text; the reset value is not returned until Save is
            // pressed.
            TB_PromptEditor.Text = defaultPrompt;
            TB_PromptEditor.Focus();
            TB_PromptEditor.CaretIndex = TB_PromptEditor.Text.Length;
        }

        private void Btn_Save_Click(object sender, RoutedEventArgs e)
        {
            PromptText = TB_PromptEditor.Text;
            DialogResult = true;
        }
    }
}
