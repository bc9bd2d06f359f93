/*
 * Checks the catalogue data side without placing anything in a model. It covers item group and
 * template key lookup in the Algolia data, saving and loading user settings, and the lists the
 * pipe wizard offers for an application and approval. It also covers the item filter built from
 * catalogue settings or from a pipe type's diameters, and how item parts decode ETIM values and
 * dimensions. The constructor resets MyGlobals.MyUserSettings before each test. The "MyGlobals"
 * collection keeps these tests from running at the same time as the others that change those
 * globals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CalvoMex.Data;
using CalvoMex.GlobalClass;
using Xunit;

namespace CalvoMex.Tests
{
    [Collection("MyGlobals")]
    public class CatalogueTests
    {
        /// <summary>
        /// A fresh, initialised settings object with the EU assortment and en-GB language, so each
        /// test starts from the same global settings whatever an earlier test left there.
        /// </summary>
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
            // The lookups below need the catalogue data to be connected.
            Assert.True(db.ConnectedToAlgolia);
            AlgoliaClassItemGroup elbow = db.GetAlgoliaItemGroup("ig:XC20:main");
            Assert.Equal("XC20", elbow.code);
            // An id that no group has gives null, not an exception.
            Assert.Null(db.GetAlgoliaItemGroup("ig:NOPE:main"));
            // The exact template key of the group, as used for the elbow in the job tests.
            Assert.Equal("Elbow standard", db.FindItemExactTemplateKey(elbow, "catalogue", false, null));
        }

        [Fact]
        public void SettingsSavedToDiskLoadBackAndAnOldNLAssortmentBecomesEU()
        {
            // A new name under the temp folder on each run, so no earlier file is read back.
            string path = Path.Combine(Path.GetTempPath(), "calvomex-tests-" + Guid.NewGuid());
            var settings = new RALRETIAClassUserSettings();
            settings.Initialize();
            settings.Assortment = "NL";
            settings.Language = "en-GB";
            // Saved as null; the load below must give an empty list instead.
            settings.HideProductSeries = null;
            Assert.True(UserSettingsStore.SaveToDisk(path, settings));

            RALRETIAClassUserSettings loaded = UserSettingsStore.LoadFromDisk(path, out bool ok);
            Assert.True(ok);
            Assert.Equal("EU", loaded.Assortment);
            // Loading the NL assortment gives EU, and the language becomes nl-NL although en-GB
            // was saved.
            Assert.Equal("nl-NL", loaded.Language);
            Assert.Empty(loaded.HideProductSeries);
            settings.Assortment = "UK";
            settings.NBSCobiecompliant = false;
            // A second save to the same path overwrites the first; the false NBSCobiecompliant
            // value must come back.
            Assert.True(UserSettingsStore.SaveToDisk(path, settings));
            Assert.False(UserSettingsStore.LoadFromDisk(path, out ok).NBSCobiecompliant);
            Assert.True(ok);
            // The path names a file, so a path under it cannot exist: ok is false, yet initialised
            // settings are still returned.
            RALRETIAClassUserSettings initialised = UserSettingsStore.LoadFromDisk(Path.Combine(path, "missing"), out ok);
            Assert.False(ok);
            Assert.Empty(initialised.HideProductSeries);
        }

        [Fact]
        public void ThePipeWizardOffersTheApplicationsApprovalsPipeTypesAndBrandSeriesOfEU()
        {
            // applications and approvals as FormWPFPipeConn lists them
            AlgoliaData db = AlgoliaDataConnect.AlgoliaDb;
            // Every application the wizard lists has a non-empty description in the loaded
            // language.
            Assert.All(RALRETIAClassApplications.ApplicationsPipetype, a => Assert.NotEqual("", db.GetApplicationLangDesc(a)));
            // The approvals of Cooling, in this order.
            Assert.Equal(new[] { "-", "KIWA" }, RALRETIAClassApprovals.Approvals["Cooling"].Keys);
            // The key found for KIWA leads back to KIWA in the data's approval list.
            Assert.True(RALRETIAClassApprovals.GetApprovalsAlgoliaKey("KIWA", out string kiwa));
            Assert.Equal("KIWA", db.ApprovalList[kiwa]);

            // material, pipe type and brand serie (connection) for an application and approval
            Assert.Equal(new[] { "Carbon steel" }, RALRETIAClassPipeConnection.GetMaterialsForApplication("Cooling", "KIWA").Keys);
            Dictionary<string, string> pipeTypes = RALRETIAClassPipeConnection.GetPipetypesForApplication("Cooling", "KIWA", "Carbon steel");
            Assert.Equal("Carbon steel EN 10217 - (XPress Carbon XC10)", pipeTypes["EN10217-series-1"]);
            Assert.Equal(new[] { "vsh-xpress-carbon" }, RALRETIAClassPipeConnection.GetBrandSeriesForPipecon("EN10217-series-1", "vsh-xpress-carbon"));
            Assert.Equal("VSH XPress Carbon (15..20mm)", RALRETIAClassPipeConnection.GetConnNameForPipecon("EN10217-series-1", "vsh-xpress-carbon", "Cooling", "KIWA"));
            // For Heating without approval the range is 15 to 25, the same minimum and maximum the
            // CSV test reads for group XC20.
            Assert.True(RALRETIAClassPipeConnection.GetDiametersForPipecon("EN10217-series-1", "vsh-xpress-carbon", "Heating", "-", out string from, out string to));
            Assert.Equal(("15", "25"), (from, to));
            Assert.Equal("XC10", RALRETIAClassPipetype.GetPipetypeProductGroupCode("EN10217-series-1"));
            // No carbon steel pipe type is offered for potable water, so the dictionary is empty
            // rather than missing.
            Assert.Empty(RALRETIAClassPipeConnection.GetPipetypesForApplication("Potable water", "-", "Carbon steel"));
            Assert.All(new[] { "Sprinkler", "Dry fire" }, a =>
            {
                // Both fire applications give the same SfB code, 59.0.
                RALRETIAClassApplications.ApplicationSfbName(a, out string sfb, out _);
                Assert.Equal("59.0", sfb);
            });
        }

        [Fact]
        public void TheItemFilterKeepsTheChosenItemsOfTheSerieAndDropsTheOthers()
        {
            AlgoliaData db = AlgoliaDataConnect.AlgoliaDb;
            List<AlgoliaClassItem> items = db.LoadItemsFromItemGroup(db.GetAlgoliaItemGroup("ig:XC20:main"), null);
            List<AlgoliaClassItemMainA> itemsA = db.LoadItemMainAsFromItemList(items);
            List<AlgoliaClassItemMainD> itemsD = db.LoadItemMainDsFromItemList(items);
            // items, itemsA and itemsD are parallel lists: index i of each refers to the same
            // item, so their orders must match.
            Func<RALRETIAClassItemFilter, IEnumerable<string>> keptBy = filter => items.Where((item, i) => filter.TestFilter(item, itemsA[i], itemsD[i])).Select(item => item.code);
            Func<CatalogusSettings, IEnumerable<string>> kept = settings => keptBy(new RALRETIAClassItemFilter(settings));

            // Heating, and only the chosen items of the group.
            var chosen = new CatalogusSettings(CatalogusMode.CatalogusPlace, "fitting") { selectedApplication = "Heating", onlySelectedItemGroupItems = true };
            chosen.BrandserieKey = "vsh-xpress-carbon";
            chosen.selectedItemGroupItems = new List<string> { "XC2015", "XC2028" };
            // Only the two chosen items pass; XC2022 is dropped.
            Assert.Equal(new[] { "XC2015", "XC2028" }, kept(chosen));
            var copy = new CatalogusSettings(CatalogusMode.CatalogusPlace);
            copy.CopySettings(chosen);
            // A copy must yield the same Content_filter string as the settings it copies.
            Assert.Equal(chosen.GetContent_filterString(new RALRETIAClassItemFilter(chosen)), copy.GetContent_filterString(new RALRETIAClassItemFilter(copy)));
            chosen.onlySelectedItemGroupItems = false;
            // Without onlySelectedItemGroupItems, the three items of the group pass.
            Assert.Equal(new[] { "XC2015", "XC2022", "XC2028" }, kept(chosen));
            chosen.selectedApplication = "Potable water";
            // No item of the serie fits potable water, so nothing is kept.
            Assert.Empty(kept(chosen));

            // a pipe type's diameters: kept until cleared, and a copy replaces them
            var pipeType = new RALRETIAClassItemFilter();
            // A filter with no settings is inactive.
            Assert.False(pipeType.ItemFilterActive());
            // Pairs of nominal and outer diameter, 15/15 and 20/22, which XC2015 and XC2022 match;
            // XC2028 does not.
            pipeType.SetOuterDiameterFilter(new Dictionary<string, string> { { "15", "15" }, { "20", "22" } }, true);
            Assert.True(pipeType.ItemFilterActive());
            Assert.Equal(new[] { "XC2015", "XC2022" }, keptBy(pipeType));

            var copied = new RALRETIAClassItemFilter();
            copied.SetOuterDiameterFilter(new Dictionary<string, string> { { "15", "15" }, { "25", "28" } }, true);
            // CopyFilter replaces copied's own 15/28 pairs with pipeType's, so XC2028 no longer
            // passes.
            copied.CopyFilter(pipeType);
            Assert.Equal(new[] { "XC2015", "XC2022" }, keptBy(copied));
            // Clear drops the diameters, so every item passes again.
            copied.Clear();
            Assert.Equal(new[] { "XC2015", "XC2022", "XC2028" }, keptBy(copied));
            // Copying null clears the filter too, with the same result as Clear.
            pipeType.CopyFilter(null);
            Assert.Equal(new[] { "XC2015", "XC2022", "XC2028" }, keptBy(pipeType));
        }

        [Fact]
        public void ItemPartsDecodeTheirEtimValuesAndOrderTheirDimensions()
        {
            // an EV value without description decodes to nothing
            var itemD = new AlgoliaClassItemMainD
            {
                etim = new List<ItemMainD_Etim> { new ItemMainD_Etim { code = "EF000321", value = "EV010510" } },
                etimmc = new List<ItemMainD_EtimMC> { new ItemMainD_EtimMC { code = "EF000321", drawingCode = "C1", value = "EV010510" } }
            };
            // Found when the third flag is false; with that flag true the same lookup fails, as in
            // the next line.
            Assert.True(itemD.FindEtimByCode("EF000321", true, false, out string value));
            Assert.False(itemD.FindEtimByCode("EF000321", true, true, out value));
            // Looked up by drawing code alone, then by ETIM-MC code alone: both give false.
            Assert.False(itemD.FindEtimMCValue(new RALRETIAClassTemplate.CSVInfoStruct { DrawingCode = "C1", ETIMMCCode = "" }, true, true, out value));
            Assert.False(itemD.FindEtimMCValue(new RALRETIAClassTemplate.CSVInfoStruct { DrawingCode = "", ETIMMCCode = "EF000321" }, true, true, out value));

            // length, height and width of decimal dimensions, under a culture with a decimal comma
            var itemA = new AlgoliaClassItemMainA { specifications = new ItemMainA_Specifications { productInfo = new List<ItemMainA_Productinfo> { new ItemMainA_Productinfo { key = "dimensions", value = "40.5x33x15.5 mm" } } } };
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                Assert.True(itemA.FindLHW(out string height, out string length, out string width));
                // Read as length 40.5, height 33 and width 15.5, still written with a decimal
                // point under de-DE, so the result does not follow the thread culture.
                Assert.Equal(("40.5", "33", "15.5"), (length, height, width));
            }
            finally
            {
                // Restored in finally, so later tests on this thread get the old culture even when
                // an assert fails.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
