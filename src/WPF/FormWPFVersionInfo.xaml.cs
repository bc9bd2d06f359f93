/*
 * Shows a "what's new" window with the plugin version and date, plus WhatsNew.htm from the
 * plugin's folder loaded into a web browser control when that file exists. The window is set
 * topmost and re-asserts that when it loses activation. OK simply closes it.
 */
using CalvoMex.GlobalClass;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace CalvoMex.WPF
{
    /// <summary>
    /// Interaction logic for FormWPFVersionInfo.xaml
    /// </summary>
    public partial class FormWPFVersionInfo : Window
    {
        public FormWPFVersionInfo()
        {
            InitializeComponent();
            MyGlobals.SetWindowParent(this);

            Icon = MyGlobals.SetWindowIconLANDELIA();

            ImageLandelia.Source = MyGlobals.LoadFromEmbeddedresources(MyGlobals.MyAssembly, "logo_signature.png");
            Topmost = true;

            Title = " Whats new in Lorbevia IPS Revit plugin";

            labelVersionValue.Text = "v" + MyGlobals.PluginVersion + " (" + MyGlobals.PluginVersionDate + ")";

            string sHtmlFile = "WhatsNew.htm";

            string fullName = Path.Combine(MyGlobals.MyAssemblyPath, sHtmlFile);

            // A missing file leaves the browser blank; no error is raised.
            if (File.Exists(fullName))
            {
                webBrowser1.Source = new Uri(fullName);
            }
        }

        /// <summary>
        /// Setting Topmost again on deactivation keeps the window above others after focus moves
        /// away.
        /// </summary>
        void Window_Deactivated(object sender, EventArgs e)
        {
            ((Window)sender).Topmost = true;
        }

        void ButtonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
