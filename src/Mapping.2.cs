/*
 * Declares a lookup that yields MapProp entries for a given IFC class name.
 */
using System.Collections.Generic;

namespace IxtaTix
{
    public interface IMappingHints { IEnumerable<MapProp> PropsFor(string ifcClass); }
}
