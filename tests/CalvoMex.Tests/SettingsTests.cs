/*
 * Tests for the settings flow and for WebTools.URLExists. The first test replays the steps the
 * Settings command takes after its dialog: it saves the settings to disk, sets the license data
 * and applies the settings. It then clears the settings in memory and runs App.OnStartup to show
 * that the saved file is loaded back. The settings file is backed up first and restored, or
 * deleted, afterwards. The second test checks URLExists against a port with nothing listening and
 * against a local HttpListener that answers one request.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Autodesk.Revit.UI;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using CalvoMex.Tools;
using Xunit;

namespace CalvoMex.Tests
{
    /// <summary>Settings after its dialog, and the page check of Help.</summary>
    public class SettingsTests
    {
        [Fact]
        public void AChangedSettingIsSavedAfterTheDialogAndTheStartLoadsItBack()
        {
            Model.Project();
            string file = Path.Combine(MyGlobals.MyAssemblyApplicationDataPath, UserSettingsStore.SettingsFNam);
            // Holds the original bytes, or null when no settings file existed, so the finally
            // block can restore the file or delete it.
            byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
            try
            {
                // what FormWPFSettings leaves on OK: a product serie hidden; then the Settings command's steps
                MyGlobals.MyUserSettings.HideProductSeries = new List<string> { "vsh-xpress-carbon" };
                Assert.True(AlgoliaDataConnect.AlgoliaDb.ConnectAlgolia() && AlgoliaDataConnect.AlgoliaDb.LoadAlgoliaProductObjects());
                Assert.True(UserSettingsStore.SaveToDisk(MyGlobals.MyAssemblyApplicationDataPath, MyGlobals.MyUserSettings));
                MyGlobals.MyLicense.SetActivateData(MyGlobals.MyUserSettings.License_Email, MyGlobals.MyUserSettings.License_Key);
                UserSettingsStore.SetUserSettings(MyGlobals.MyUserSettings, false);
                Assert.Equal(new[] { "vsh-xpress-carbon" }, RALRETIAClassBrandSeries.ProductSeriesHidden);

                // With both cleared, the asserts below can only pass if OnStartup reads the values
                // back from the file.
                MyGlobals.MyUserSettings = null;
                RALRETIAClassBrandSeries.ProductSeriesHidden = new List<string>();
                new App().OnStartup(new UIControlledApplication());

                Assert.Equal(new[] { "vsh-xpress-carbon" }, MyGlobals.MyUserSettings.HideProductSeries);
                Assert.Equal(new[] { "vsh-xpress-carbon" }, RALRETIAClassBrandSeries.ProductSeriesHidden);
                Assert.False(MyGlobals.MyLicense.Activated);
            }
            finally
            {
                if (before == null) File.Delete(file); else File.WriteAllBytes(file, before);
                RALRETIAClassBrandSeries.ProductSeriesHidden = new List<string>();
            }
        }

        [Fact]
        public void URLExistsIsTrueForAServedPageAndFalseForAClosedPort()
        {
            // Port 0 lets the system choose a free port. Stopping the listener leaves that port
            // with nothing listening, so the request gets no page.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/help/";
            port.Stop();
            Assert.False(WebTools.URLExists(url));

            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // Answers the first incoming request with an empty response; later requests are
                // not served.
                server.BeginGetContext(r => server.EndGetContext(r).Response.Close(), null);
                Assert.True(WebTools.URLExists(url));
            }
        }
    }
}
