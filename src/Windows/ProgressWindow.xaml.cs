using System.Threading;
using System.Windows;

namespace AIDesktopTools.Windows
{
    /// <summary>
    /// A modal wait with a cancel button; the work watches Token and closes the window when done.
    /// </summary>
    public partial class ProgressWindow : Window
    {
        private readonly CancellationTokenSource cancelSource = new CancellationTokenSource();

        public CancellationToken Token => cancelSource.Token;

        public ProgressWindow()
        {
            InitializeComponent();
        }

        public void SetTitle(string title)
        {
            Title = title;
        }

        public void SetContent(string content)
        {
            TB_Content.Text = content;
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            cancelSource.Cancel();
            Btn_Cancel.IsEnabled = false;
        }
    }
}
