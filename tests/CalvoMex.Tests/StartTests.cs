/*
 * Checks that App.OnStartup on a fresh UIControlledApplication succeeds and builds one ribbon tab
 * and one panel with a push button for each entry of App.CommandClasses, in that order. Each
 * button must name an IExternalCommand type in the add-in assembly. Startup must also load the
 * user settings and leave the license inactive.
 */
using System.Linq;
using Autodesk.Revit.UI;
using CalvoMex.GlobalClass;
using Xunit;

namespace CalvoMex.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection do not run in parallel, which keeps tests that share the
    /// MyGlobals statics apart.
    /// </summary>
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
    }
}
