/*
 * Tests the model quality rules. Quality.Collect gathers levels, plans, rooms, grids and IFC class
 * overrides from a document. QualityRules.Run turns them into one Result per check under a named
 * rule set such as «agr» or «moge». Merge folds such results into an IDS RunResult and recounts
 * its totals. Check performs the first two steps for one document, and the storey-name check's
 * title is built from the rule set's title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace IxtaTix.Tests
{
    public class QualityTests
    {
        static RunResult Check(Document doc, string rules)
        {
            var opts = new QOpts { Rules = rules };
            return QualityRules.Run(new List<Tuple<string, QData>> { Tuple.Create(doc.Title, Quality.Collect(doc, opts)) }, opts);
        }

        /// <summary>
        /// Names of the failing items for the check with this title; Single throws if the check is
        /// absent.
        /// </summary>
        static string[] Failed(RunResult r, string name)
        {
            return r.Results.Single(x => x.Name == name).Items.Select(i => i.Name).ToArray();
        }

        /// <summary>
        /// SNames is a format string that takes the rule set's title.
        /// </summary>
        static string Names(string rules) { return string.Format(QualityRules.SNames, QualityRules.RuleTitle(rules)); }

        [Fact]
        public void QualityChecksFlagRoomsStoreysGridsNamesAndOverrides()
        {
            var doc = new Document("АР");
            Level l1 = doc.AddLevel("С01_1_этаж_основной_0,000", 0);
            doc.AddLevel("Этаж 2", 0);                                    // same elevation, no plan
            // 9.84252 feet is 3 m, matching «+3,000» in the name.
            Level l3 = doc.AddLevel("ТЭ1_+3,000", 9.84252);
            doc.AddLevel("Отметка", 20, false);                           // not a storey: not checked
            doc.AddView(ViewType.FloorPlan, "План 1", l1);
            doc.AddView(ViewType.FloorPlan, "План 3", l3);
            doc.AddRoom("101", "Кухня", l1, 150);
            doc.AddRoom("102", "Санузел", l1, 0, placed: false);
            doc.AddGrid("А1");                                            // Cyrillic А
            doc.AddGrid("a1");                                            // Latin a
            doc.AddGrid("Б");
            ElementType wt = doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "Облицовка");
            wt.SetParam(BuiltInParameter.IFC_EXPORT_ELEMENT_TYPE_AS, "IfcCovering");
            doc.AddInstance(wt, l1);

            RunResult agr = Check(doc, "agr");
            Assert.Equal(new[] { "102 Санузел" }, Failed(agr, QualityRules.SRooms));
            // l1 and «Этаж 2» share elevation 0, so both fail.
            Assert.Equal(new[] { l1.Name, "Этаж 2" }, Failed(agr, QualityRules.SElev));
            Assert.Equal(new[] { "Этаж 2" }, Failed(agr, QualityRules.SPlan));
            // «А1» and «a1» are flagged as a pair; «Б» passes.
            Assert.Equal(new[] { "А1", "a1" }, Failed(agr, QualityRules.SGrids));
            // Under «agr» l1's name passes and the other two storeys fail; under «moge» l1 and
            // «Этаж 2» fail instead.
            Assert.Equal(new[] { "Этаж 2", "ТЭ1_+3,000" }, Failed(agr, Names("agr")));
            // The type sets its IFC class through IFC_EXPORT_ELEMENT_TYPE_AS, which the overrides
            // check reports.
            Assert.StartsWith("Класс IFC задан у типа", agr.Results.Single(x => x.Name == QualityRules.SOverrides).Items.Single().Errs.Single());
            Assert.Equal(new[] { l1.Name, "Этаж 2" }, Failed(Check(doc, "moge"), Names("moge")));
        }

        [Fact]
        public void CleanModelPassesEveryCheck()
        {
            var doc = new Document("АР");
            Level l1 = doc.AddLevel("С01_1_этаж_основной_0,000", 0);
            doc.AddView(ViewType.FloorPlan, "План 1", l1);
            doc.AddRoom("101", "Кухня", l1, 150);
            doc.AddGrid("1");
            doc.AddGrid("А");
            doc.AddInstance(doc.AddType(BuiltInCategory.OST_Walls, "Basic Wall", "200"), l1);

            RunResult r = Check(doc, "agr");
            // Six checks: rooms, elevations, plans, grids, storey names and overrides.
            Assert.Equal(6, r.Results.Count);
            Assert.All(r.Results, x => Assert.True(x.Ok, x.Name));
            // With no failures, no element records are made.
            Assert.Empty(r.Elements);
        }

        [Fact]
        public void MergeAddsResultsAndRecountsTheSummary()
        {
            var doc = new Document("АР");
            Level l1 = doc.AddLevel("Этаж 1", 0);                          // bad name, no plan
            SpatialElement room = doc.AddRoom("101", "Кухня", l1, 0, placed: false);
            RunResult q = Check(doc, "agr");                                // grids and overrides: nothing to check
            // Keys are model title, «|», element id.
            string key = "АР|" + room.Id.Value;
            var ids = new RunResult();
            ids.Results.Add(new Result { Name = "IDS", Total = 1, Failed = 1 });
            ids.Results.Add(new Result { Name = "Не применялась", Ok = true });
            ids.CheckedKeys[key] = room.Category.Id.Value.ToString();
            ids.Elements[key] = new ElementRecord { Model = "АР", Id = room.Id.Value.ToString() };
            ids.Elements[key].Entries.Add(Tuple.Create("a.ids", "IDS", new List<string> { "Нет свойства P.A" }));

            // Merge adds to ids in place and returns that same object.
            RunResult m = QualityRules.Merge(ids, q);
            Assert.Same(ids, m);
            // The 2 IDS results plus the 6 quality checks.
            Assert.Equal(8, m.Specs);
            Assert.Equal(5, m.Applicable);       // IDS, rooms, elevations, plan, names
            Assert.Equal(4, m.SpecsFailed);      // IDS, rooms, plan, names
            Assert.Equal(2, m.Checked);          // the room and the level
            Assert.Equal(2, m.FailedCount);
            // The quality entry for the room is appended after its IDS entry in the same record.
            Assert.Equal(new[] { "IDS", QualityRules.SRooms }, m.Elements[key].Entries.Select(e => e.Item2));
        }
    }
}
