/*
 * Holds one estimate code with its name, norm and match sets, and one match result with score and
 * source. Depth counts spaces in Code, e.g. "ПЗ 10 06 001 04" gives 4; IsApt checks an ordinal
 * prefix.
 */
using System;
using System.Collections.Generic;

namespace IxtaTix
{
    /// <summary>Код сметы ГСНр.</summary>
    public class MsskCode
    {
        public string Code = "";           // «ПЗ 10 06 001 04»
        public string Name = "";
        public string Norm = "";           // «ГСНр-81-05-02-2007»

        public string Ifc = "";

        public HashSet<string> Tokens = new HashSet<string>();
        public HashSet<string> Grams = new HashSet<string>();

        public bool IsApt => Code.StartsWith("ПЗ 30", StringComparison.Ordinal);
        public int Depth => Code.Split(' ').Length - 1;
    }

    /// <summary>Найденное совпадение кода с оценкой и источником.</summary>
    public class CodeMatch
    {
        public MsskCode Item;
        public int Score;
        public string Source = "";
    }
}
