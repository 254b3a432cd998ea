/*
 * Edits the shared folder, extension and default priority; Save checks the input and, only when it
 * passes, writes the statics on MainWindow and closes with a true result.
 */
using System;
using System.Windows;

namespace AppV_DefConGroups
{
    /// <summary>
    /// Interaction logic for SettingsDFG.xaml
    /// </summary>
    public partial class SettingsDFG : System.Windows.Window
    {
        /// <summary>
        /// Priority converted by ValidateInput; the main window reads it after Save.
        /// </summary>
        public int priority;

        public SettingsDFG()
        {
            InitializeComponent();
            UNCPATH.Text = MainWindow.R_UNC;
            CGEXTENSION.Text = MainWindow.R_EXT;
            CGPRIORITY.Text = MainWindow.R_DEFAULT_PRIO.ToString();
        }

        private void Button_Click_Save(object sender, RoutedEventArgs e)
        {
            if (ValidateInput())
            {
                MainWindow.R_UNC = UNCPATH.Text;
                MainWindow.R_EXT = CGEXTENSION.Text;
                MainWindow.R_DEFAULT_PRIO = Convert.ToInt32(CGPRIORITY.Text);
                this.DialogResult = true;
                this.Close();
            }
        }

        /// <summary>
        /// Invalid input returns false with no message, so the dialog stays open. The folder must
        /// start with two backslashes or contain a drive colon and backslash, so D:\Groups passes
        /// and Groups fails. A leading dot is stripped from the extension box itself. The priority
        /// must convert and be 0 or more.
        /// </summary>
        private bool ValidateInput()
        {
            if (UNCPATH.Text.Length == 0)
                return false;
            if (!UNCPATH.Text.StartsWith(@"\\") && !UNCPATH.Text.Contains(@":\"))
                return false;
            if (CGEXTENSION.Text.Length == 0)
                return false;
            if (CGEXTENSION.Text.StartsWith("."))
                CGEXTENSION.Text = CGEXTENSION.Text.Substring(1);
            if (CGPRIORITY.Text.Length == 0)
                return false;
            try
            {
                priority = Convert.ToInt32(CGPRIORITY.Text);
                if (priority < 0)
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        private void Button_Click_Cancel(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
