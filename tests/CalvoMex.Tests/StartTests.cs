using System;
using System.IO;
using System.Linq;
using Autodesk.Revit.UI;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using Xunit;

namespace CalvoMex.Tests
{
    [Collection("MyGlobals")]
    public class StartTests
    {
        [Fact]
        public void OnStartupBuildsTheRibbonWithAButtonPerCommand()
        {
            var application = new UIControlledApplication();
            Assert.Equal(Result.Succeeded, new App().OnStartup(application));

            Assert.Equal(new[] { "Contoso Piping Tools" }, application.RibbonTabs);
            RibbonPanel panel = Assert.Single(application.RibbonPanels);
            var buttons = panel.GetItems().Cast<PushButton>().ToList();
            Assert.Equal(App.CommandClasses, buttons.Select(b => b.ClassName));
            Assert.All(buttons, b => Assert.True(typeof(IExternalCommand).IsAssignableFrom(typeof(App).Assembly.GetType(b.ClassName)), b.ClassName));
            Assert.Contains(buttons, b => b.ClassName == "CalvoMex.Rotate_pipe" && b.ItemText == "Rotate pipe");
            Assert.EndsWith("CalvoMex.dll", buttons[0].AssemblyName);
            Assert.NotNull(MyGlobals.MyUserSettings);
            Assert.False(MyGlobals.MyLicense.Activated);
        }

        [Fact]
        public void GUIStringsGivesTheTextOfAKnownKeyAndTheKeyItselfOtherwise()
        {
            Assert.Equal("OK", GUIStrings.GetGUIString("form_okbutton"));
            Assert.Equal("no_such_key", GUIStrings.GetGUIString("no_such_key"));
        }

        [Fact]
        public void TheLicenceServerRefusesAKey()
        {
            var license = new License();
            Assert.False(license.CheckLicense("user@example.com", "ABCD-EFGH-IJKL"));
            license.SetActivateData("user@example.com", "ABCD-EFGH-IJKL");
            Assert.False(license.Activated);
            Assert.False(license.Special_LANDELIA_User);
        }
    }
}
