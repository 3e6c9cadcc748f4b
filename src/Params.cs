/*
 * Declares value kinds and a parameter source that finds a PInfo or lists names for an MElem.
 */
using System;
using System.Collections.Generic;

namespace IxtaTix
{
    public enum Kind { Area, Length, Volume, Angle, YesNo, Text }

    public interface IParamSource
    {
        PInfo Find(MElem el, string which, string name, bool builtin);
        IEnumerable<string> Names(MElem el, string which);
        /// <summary>
        /// Keyed by name, each entry pairs a list of strings with a flag.
        /// </summary>
        Dictionary<string, Tuple<List<string>, bool>> ProjectParams { get; }
    }
}
