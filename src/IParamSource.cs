/*
 * Contract for element parameters: look up one parameter, suggest names, and expose the project
 * parameter table keyed by name.
 */
using Autodesk.Revit.DB;

namespace IxtaTix;

/// <summary>Источник параметров сущности.</summary>
public interface IParamSource {
    /// <summary>
    /// Looks up one named parameter on the element, qualified by which and builtin.
    /// </summary>
    PInfo Find(MElem el, string which, string name, bool builtin);

    /// <summary>Имена параметров для автодополнения поля.</summary>
    IEnumerable<string> Names(MElem el, string which);

    /// <summary>Таблица project-параметров: имя → (категории, флаг).</summary>
    Dictionary<string, Tuple<List<string>, bool>> ProjectParams { get; }
}
