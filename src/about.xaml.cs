/*
 * Shows the about window, whose version text is the entry assembly's version number.
 */
using System.Windows;
using System.Reflection;

namespace AppV_DefConGroups
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About : Window
    {
        public About()
        {
            InitializeComponent();
            PostVersion.Text = Assembly.GetEntryAssembly().GetName().Version.ToString();
        }
    }
}
