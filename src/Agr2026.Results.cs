/*
 * Gathers check results into one Result per requirement and into a shared run result. EnsureResult
 * creates a requirement's Result on first use and registers it in the name lookup, the order list
 * and an empty error-count group. Record assumes that registration has happened, so it must only
 * get Results from EnsureResult. Record counts every checked element overall and per model. For a
 * failing element it also adds an item, raises the per-message counts and appends an entry to a
 * per-element record that is shared across requirements.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxtaTix
{
    public static partial class Agr2026
    {
        struct RunState
        {
            public Dictionary<string, Result> byName;
            public List<Model> models;
            public List<string> order;
            public Dictionary<string, Dictionary<string, int>> groups;
            public RunResult rr;
        }

        static Result EnsureResult(string name, string desc, ref RunState state)
        {
            Result res;
            // A repeated name returns the existing Result, and the description of a later call is
            // ignored.
            if (state.byName.TryGetValue(name, out res)) return res;
            res = new Result { Ids = Label, Name = name, Description = desc,
                Instructions = "Требования к материалам в формате IFC для АГР (от 1 декабря): Приложения 2–3, табл. 4.3, п. 4.1.4, 5.1.6–5.1.10, 6.2.5.",
                Requirements = 1, Ok = true, Models = state.models.Select(m => m.Name).ToList() };
            // The order list keeps requirements in first-use order, because Dictionary enumeration
            // order is not guaranteed.
            state.byName[name] = res; state.order.Add(name); state.groups[name] = new Dictionary<string, int>();
            return res;
        }

        static void Record(Result r, Model m, El el, List<string> errs, ref RunState state)
        {
            // Model "A" and element id 12 give the key "A|12", which identifies the element across
            // all requirements.
            string key = m.Name + "|" + el.Id;
            if (!state.rr.CheckedKeys.ContainsKey(key)) state.rr.CheckedKeys[key] = el.CatId;
            r.Total++;
            PerModel pm = r.PerModel.FirstOrDefault(x => x.Model == m.Name);
            if (pm == null) { pm = new PerModel { Model = m.Name }; r.PerModel.Add(pm); }
            pm.Total++;
            // Passing elements stop here, so they are counted in the totals but get no item, no
            // group count and no element record.
            if (errs.Count == 0) return;
            r.Failed++; pm.Failed++;

            r.Items.Add(new Item
            {
                Model = m.Name, Id = el.Id, Uid = el.Uid, Ifc = el.Ifc,
                Name = string.IsNullOrEmpty(el.Name) ? "#" + el.Id : el.Name,
                Level = el.Level, Category = el.Category, Errs = errs
            });
            Dictionary<string, int> g = state.groups[r.Name];
            // A message that appears twice in one list is counted twice.
            foreach (string e in errs) g[e] = g.TryGetValue(e, out int c) ? c + 1 : 1;

            ElementRecord rec;
            // The record is created once per key and then reused, so each failing requirement adds
            // one entry to it.
            if (!state.rr.Elements.TryGetValue(key, out rec))
                state.rr.Elements[key] = rec = new ElementRecord
                {
                    Model = m.Name, Id = el.Id, CatId = el.CatId, Category = el.Category,
                    Name = el.Name, Ifc = el.Ifc
                };
            rec.Entries.Add(Tuple.Create(Label, r.Name, errs));
        }
    }
}
