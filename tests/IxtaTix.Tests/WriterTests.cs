/*
 * Tests Writer against an in-memory Revit document: creating and widening a shared text parameter,
 * writing check results into it, and building schedules filtered on it. The constructor points
 * XDG_CONFIG_HOME at a fresh temp folder, so Config.SharedParamsPath lands there, and adds the one
 * level every instance is placed on. Dispose restores the variable and deletes the folder. The
 * variable is process-wide, so the collection runs these tests without parallelism. Each Writer
 * call that changes the model runs inside InTransaction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Xunit;

namespace IxtaTix.Tests
{
    // Tests that point XDG_CONFIG_HOME (hence Config.Dir) elsewhere run alone.
    [CollectionDefinition("XDG_CONFIG_HOME", DisableParallelization = true)]
    public class ConfigDirCollection { }

    // Writer's shared-parameter file lies in Config.Dir: each test gets a fresh folder for it.
    [Collection("XDG_CONFIG_HOME")]
    public class WriterTests : IDisposable
    {
        /// <summary>
        /// The parameter name shared by all three tests.
        /// </summary>
        const string P = "IDS_Ошибки";
        readonly string tmp = Path.Combine(Path.GetTempPath(), "ixtatix-writer-" + Guid.NewGuid().ToString("N"));
        readonly string oldXdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        readonly Document doc = new Document("АР");
        readonly Level l1;

        public WriterTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tmp);
            l1 = doc.AddLevel("Этаж 1", 0);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldXdg);
            try { Directory.Delete(tmp, true); } catch (Exception) { }
        }

        /// <summary>
        /// Writer takes categories as decimal strings of the BuiltInCategory value.
        /// </summary>
        static string Cat(BuiltInCategory c) { return ((long)c).ToString(); }

        /// <summary>
        /// Every call makes a new family type in category c, so the instances never share a type.
        /// </summary>
        FamilyInstance Add(BuiltInCategory c) { return doc.AddInstance(doc.AddType(c, "F", "T"), l1); }

        /// <summary>
        /// Runs f between Start and Commit. If f throws, Commit is skipped and the using block
        /// disposes the open transaction.
        /// </summary>
        T InTransaction<T>(Func<T> f)
        {
            using (var t = new Transaction(doc, "IXTATIX"))
            {
                t.Start();
                T r = f();
                t.Commit();
                return r;
            }
        }

        [Fact]
        public void EnsureParamCreatesTheSharedTextParameterThenWidensIt()
        {
            FamilyInstance w = Add(BuiltInCategory.OST_Walls), d = Add(BuiltInCategory.OST_Doors);
            var msgs = new List<string>();
            // With the create flag set, a missing parameter is made and bound only to the listed
            // Walls category, so the door gets none.
            Definition def = InTransaction(() => Writer.EnsureParam(doc, P, new[] { Cat(BuiltInCategory.OST_Walls) }, true, msgs));
            Assert.NotNull(w.get_Parameter(def));
            Assert.Null(d.get_Parameter(def));
            // The definition is written into the shared-parameter file as TEXT, and the
            // application's shared-parameter filename is left empty afterwards.
            Assert.Contains("\t" + P + "\tTEXT\t", File.ReadAllText(Config.SharedParamsPath));
            Assert.Equal("", doc.Application.SharedParametersFilename);
            Assert.Equal(new[] { P }, Writer.TextParams(doc));

            // The second call does not create the parameter. It adds Doors to the existing binding
            // and reports the added category by name.
            InTransaction(() => Writer.EnsureParam(doc, P, new[] { Cat(BuiltInCategory.OST_Walls), Cat(BuiltInCategory.OST_Doors) }, false, msgs));
            Assert.NotNull(d.get_Parameter(def));
            Assert.Equal(new[] { "АР: создан текстовый параметр «" + P + "» для 1 категорий", "АР: параметр «" + P + "» добавлен категориям: Doors" }, msgs);

            doc.AddProjectParameter("Площадь_IDS", SpecTypeId.Area, true, BuiltInCategory.OST_Walls);
            // A same-named parameter of another type (Area) is refused even when creation is
            // allowed.
            Assert.Throws<WriteError>(() => Writer.EnsureParam(doc, "Площадь_IDS", new[] { Cat(BuiltInCategory.OST_Walls) }, true, msgs));
            // Without the create flag, a parameter that does not exist is an error.
            Assert.Throws<WriteError>(() => Writer.EnsureParam(doc, "Нет_такого", new[] { Cat(BuiltInCategory.OST_Walls) }, false, msgs));
        }

        [Fact]
        public void WriteValuesWritesErrorsAndOkTextAndClearsStaleValues()
        {
            doc.AddSharedParameter(P, SpecTypeId.String.Text, true, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Doors);
            FamilyInstance bad = Add(BuiltInCategory.OST_Walls), good = Add(BuiltInCategory.OST_Walls),
                stale = Add(BuiltInCategory.OST_Walls), door = Add(BuiltInCategory.OST_Doors), chair = Add(BuiltInCategory.OST_Furniture);
            good.SetParam(P, "прежняя ошибка");
            stale.SetParam(P, "прежняя ошибка");
            Definition def = InTransaction(() => Writer.EnsureParam(doc, P, new[] { Cat(BuiltInCategory.OST_Walls) }, false, new List<string>()));
            // chair is Furniture, which the parameter is not bound to, and 99999 is an id with no
            // element. These two are the values that cannot be written.
            var values = new Dictionary<long, string> { [bad.Id.Value] = "Нет свойства P.A", [chair.Id.Value] = "x", [99999] = "y" };
            var checkedIds = new HashSet<long> { bad.Id.Value, good.Id.Value, door.Id.Value };
            // Only stale counts as clearable. It holds a value but is neither in values nor
            // checked, while good is checked and will receive the OK text.
            Assert.Equal(1, Writer.CountClearable(doc, P, values.Keys, checkedIds));

            WriteStats st = InTransaction(() => Writer.WriteValues(doc, def, values, checkedIds, "ОК", true, null));
            // bad gets its error text and good and door get "ОК". stale is emptied, and chair and
            // 99999 make up the one failure and the one missing parameter.
            Assert.Equal(new[] { 1, 2, 1, 1, 1 }, new[] { st.Written, st.Ok, st.Cleared, st.Failed, st.NoParam });
            Assert.Equal(new[] { "Нет свойства P.A", "ОК", "", "ОК" }, new[] { bad, good, stale, door }.Select(e => e.get_Parameter(def).AsString() ?? ""));

            // without the OK text, checked elements without errors are emptied as well
            st = InTransaction(() => Writer.WriteValues(doc, def, new Dictionary<long, string>(), new HashSet<long> { bad.Id.Value }, null, true, null));
            Assert.Equal(2, st.Cleared);
            // With no OK text, every element ends with an empty value.
            Assert.Equal(new[] { "", "", "", "" }, new[] { bad, good, stale, door }.Select(e => e.get_Parameter(def).AsString() ?? ""));
        }

        [Fact]
        public void MakeSchedulesCreatesPerCategoryAndCombinedSchedulesWithFilters()
        {
            doc.AddSharedParameter(P, SpecTypeId.String.Text, true, BuiltInCategory.OST_Walls, BuiltInCategory.OST_Doors);
            // Doors is listed twice and before Walls. The result has one schedule per category, in
            // a different order, followed by the combined one.
            var cats = new[] { Cat(BuiltInCategory.OST_Doors), Cat(BuiltInCategory.OST_Walls), Cat(BuiltInCategory.OST_Doors) };
            var warns = new List<string>();
            List<string> names = InTransaction(() => Writer.MakeSchedules(doc, P, cats, true, true, "ОК", warns));
            var expected = new[] { "IDS · " + P + " · Walls", "IDS · " + P + " · Doors", "IDS · " + P + " · Все категории" };
            Assert.Equal(expected, names);
            Assert.Empty(warns);
            Assert.Equal(expected, InTransaction(() => Writer.MakeSchedules(doc, P, cats, true, true, "ОК", warns)));   // reused, not duplicated

            List<ViewSchedule> all = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>().ToList();
            Assert.Equal(expected, all.Select(v => v.Name));
            // The combined schedule has no single category, so its category id is invalid.
            Assert.Equal(ElementId.InvalidElementId, all[2].Definition.CategoryId);
            foreach (ViewSchedule v in all)
            {
                ScheduleDefinition sd = v.Definition;
                Assert.True(sd.IsItemized);
                // Every schedule lists each element and keeps only rows where the parameter has a
                // value that differs from the OK text, so only errors show.
                Assert.Equal(new[] { ScheduleFilterType.HasValue, ScheduleFilterType.NotEqual },
                    Enumerable.Range(0, sd.GetFilterCount()).Select(i => sd.GetFilter(i).FilterType).ToArray());
                Assert.Equal("ОК", sd.GetFilter(1).GetStringValue());
                Assert.Equal(P, sd.GetField(sd.GetFilter(0).FieldId).GetName());
            }
        }
    }
}
