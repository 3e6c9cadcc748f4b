using System.Collections.Generic;
using Autodesk.Revit.DB;

// Mono's type loader can crash when test classes load the add-in's types on several threads at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IxtaTix.Tests
{
    // Shared test helpers: a mapping file written with '|' for tabs, and the El records that
    // Extract.ExtractModel makes from a stand-in document.
    public static class TestModel
    {
        public static Mapping Map(params string[] lines)
        {
            return Mapping.Parse(string.Join("\n", lines).Replace('|', '\t'));
        }

        public static List<El> Els(Document doc, Mapping map, Scope scope = null, Dictionary<string, string> catmap = null)
        {
            var mi = new ModelInfo { Key = doc.Title, Title = doc.Title, Kind = "host", Doc = doc };
            var opts = new ExtractOptions { Mapping = map, Scope = scope, CategoryMap = catmap ?? new Dictionary<string, string>() };
            return Extract.ExtractModel(mi, opts, null, null);
        }
    }
}
