/*
 * Runs the check-and-write chain on one document. The IDS result from Ids.Run is merged with
 * Agr2026's results and with the quality rules through QualityRules.Merge. The failing element's
 * record is then turned into text by Ids.ElementText and written by Writer inside a Revit
 * transaction. XDG_CONFIG_HOME points to a fresh temp folder for each test and is restored in
 * Dispose. The xUnit collection stops tests that touch this variable from running in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace IxtaTix.Tests
{
    // The chain behind MainWindow's «Проверить» and «Записать», without the window.
    [Collection("XDG_CONFIG_HOME")]
    public class MainChainTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test gets its own folder.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "ixtatix-main-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can restore the previous value, including null.
        /// </summary>
        readonly string oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public MainChainTests() { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp); Directory.CreateDirectory(tmp); }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
            // Cleanup failures are swallowed so they cannot fail a test that has already passed.
            try { Directory.Delete(tmp, true); } catch (Exception) { }
        }

        const string WallIds = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ids xmlns=\"http://standards.buildingsmart.org/IDS\"><info><title>Стены</title></info>"
            + "<specifications><specification name=\"Огнестойкость\"><applicability minOccurs=\"1\"><entity><name><simpleValue>IFCWALL</simpleValue></name></entity></applicability>"
            + "<requirements><property cardinality=\"required\"><propertySet><simpleValue>Pset_WallCommon</simpleValue></propertySet>"
            + "<baseName><simpleValue>FireRating</simpleValue></baseName></property></requirements></specification></specifications></ids>";

        [Fact]
        public void CheckMergesIdsRequirementsAndQualityThenWritesTheElementText()
        {
            var doc = new Document("Дом_АР_АГР");
            Level l1 = doc.AddLevel("С01_1_этаж_основной", 0);    // passes the old АГР rule, breaks table 4.3
            doc.AddView(ViewType.FloorPlan, "План 1", l1);
            FamilyInstance bad = doc.AddInstance(doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Стена"), l1);
            FamilyInstance good = doc.AddInstance(doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Стена 2"), l1);
            good.SetParam("Огнестойкость", "REI60");
            Mapping map = TestModel.Map("PropertySet:|Pset_WallCommon|I|IfcWall", "|FireRating|Label|Огнестойкость");
            var model = new Model(doc.Title, TestModel.Els(doc, map), null) { Mapping = map };

            string idsPath = Path.Combine(tmp, "walls.ids");
            File.WriteAllText(idsPath, WallIds);
            IdsFile ids = Ids.Load(idsPath);
            // The progress callback does nothing, and cancel is never requested.
            RunResult res = Ids.Run(new List<Tuple<IdsFile, List<Model>>> { Tuple.Create(ids, new List<Model> { model }) }, (m, f) => { }, () => false);
            // with «Имена этажей» ticked the storey names are left to the quality checks
            res = QualityRules.Merge(res, Agr2026.Run(new List<Model> { model }, true, m => false, () => false));
            var qopt = new QOpts { Rules = "agr2026" };
            // The «agr2026» rules run on data collected from the document, and their storey-name
            // check for table 4.3 catches l1.
            res = QualityRules.Merge(res, QualityRules.Run(new List<Tuple<string, QData>> { Tuple.Create(doc.Title, Quality.Collect(doc, qopt)) }, qopt));

            // The IDS result is found by the IdsFile's Label; only the wall without
            // «Огнестойкость» fails.
            Assert.Equal(new[] { bad.Id.Value.ToString() }, res.Results.Single(r => r.Ids == ids.Label).Items.Select(i => i.Id));
            Assert.Contains(res.Results, r => r.Ids == Agr2026.Label);
            Result names = res.Results.Single(r => r.Name == string.Format(QualityRules.SNames, "табл. 4.3"));
            Assert.StartsWith("Неверное число полей (4)", names.Items.Single().Errs.Single());
            // After merging, every element record counts as one failure.
            Assert.Equal(res.Elements.Count, res.FailedCount);

            // Record keys are model title, «|», element id.
            ElementRecord rec = res.Elements[doc.Title + "|" + bad.Id.Value];
            string text = Ids.ElementText(rec.Entries, true, 4000);
            Definition def;
            using (var t = new Transaction(doc, "IXTATIX"))
            {
                t.Start();
                // The parameter is created inside the started transaction, for the category taken
                // from the record's CatId.
                def = Writer.EnsureParam(doc, "IDS_Ошибки", new[] { rec.CatId }, true, new List<string>());
                // Only the bad wall gets text; the good wall is in the set of checked ids but not
                // in the text map.
                Writer.WriteValues(doc, def, new Dictionary<long, string> { [bad.Id.Value] = text }, new HashSet<long> { bad.Id.Value, good.Id.Value }, "ОК", true, null);
                t.Commit();
            }
            // The stored string is exactly the generated text, which names the IDS property and
            // the file label.
            Assert.Equal(text, bad.get_Parameter(def).AsString());
            Assert.Contains("FireRating", text);
            Assert.Contains(ids.Label, text);
        }
    }
}
