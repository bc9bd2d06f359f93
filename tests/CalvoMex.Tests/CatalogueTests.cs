using System;
using System.IO;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using Xunit;

namespace CalvoMex.Tests
{
    public class CatalogueTests
    {
        public CatalogueTests()
        {
            MyGlobals.MyUserSettings = new RALRETIAClassUserSettings();
            MyGlobals.MyUserSettings.Initialize();
            MyGlobals.MyUserSettings.Assortment = "EU";
            MyGlobals.MyUserSettings.Language = "en-GB";
        }

        [Fact]
        public void GetAlgoliaItemGroupFindsAGroupOfTheIndexAndNullForAnUnknownId()
        {
            AlgoliaData db = AlgoliaDataConnect.AlgoliaDb;
            Assert.True(db.ConnectedToAlgolia);
            AlgoliaClassItemGroup elbow = db.GetAlgoliaItemGroup("ig:XC20:main");
            Assert.Equal("XC20", elbow.code);
            Assert.Null(db.GetAlgoliaItemGroup("ig:NOPE:main"));
            Assert.Equal("Elbow standard", db.FindItemExactTemplateKey(elbow, "catalogue", false, null));
        }

        [Fact]
        public void SettingsSavedToDiskLoadBackAndAnOldNLAssortmentBecomesEU()
        {
            string path = Path.Combine(Path.GetTempPath(), "calvomex-tests-" + Guid.NewGuid());
            var settings = new RALRETIAClassUserSettings();
            settings.Initialize();
            settings.Assortment = "NL";
            settings.Language = "en-GB";
            settings.HideProductSeries = null;
            Assert.True(UserSettingsStore.SaveToDisk(path, settings));

            RALRETIAClassUserSettings loaded = UserSettingsStore.LoadFromDisk(path, out bool ok);
            Assert.True(ok);
            Assert.Equal("EU", loaded.Assortment);
            Assert.Equal("nl-NL", loaded.Language);
            Assert.Empty(loaded.HideProductSeries);
        }
    }
}
