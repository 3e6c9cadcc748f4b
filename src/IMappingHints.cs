/*
 * Contract that yields the mapped properties for an exchange class, whose name may be null.
 */
namespace IxtaTix;

/// <summary>Слой знаний: свойства, сопоставленные классу IFC.</summary>
public interface IMappingHints {
    IEnumerable<MapProp> PropsFor(string? ifcClass);
}
