/*
 * Builds random character names from data tables, with one generator class per naming style. Each
 * table-based generator loads its tables in its constructor by ExportName and a table index.
 * Generate then builds a name through the base class helpers GenerateFirstLast, GenerateCompound
 * or GenerateSingle, or by formatting a numbered id. The Slavic generator passes a private rewrite
 * function to GenerateFirstLast along with the traits string, and the Norse generator does so on
 * one of its three paths. That function turns a name into a female form when traits contains 'f'.
 */
using BrisaTec.Util;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class SlavicNameGenerator : NameGenerator
    {
        /// <summary>
        /// ExportName also selects the data set that GetTableFromData reads in the constructor.
        /// </summary>
        public override string ExportName => "slavic";
        Dictionary<string, string[]> table1;
        Dictionary<string, string[]> table2Rus;
        Dictionary<string, string[]> table2Pol;

        public SlavicNameGenerator()
        {
            // Index 0 is shared by both variants, while indexes 1 and 2 are paired with the
            // Russian and Polish ending rules in Generate.
            this.table1 = GetTableFromData(ExportName, 0);
            this.table2Rus = GetTableFromData(ExportName, 1);
            this.table2Pol = GetTableFromData(ExportName, 2);
        }

        /// <summary>
        /// The rules are checked in order and the first match wins. A female name ending in ov, ev
        /// or in gains a trailing a, and a female name ending in oy becomes aya. A ski ending
        /// becomes ska for females and skj otherwise, and any other female name ending in y swaps
        /// the y for aya. The order matters: a female "Tolstoy" hits the oy rule and becomes
        /// "Tolstaya", whereas the later y rule alone would give "Tolstoaya".
        /// </summary>
        private string femRUS(IRng rng, string name, string traits)
        {
            char lastChar = name[name.Length - 1];
            char penultimateChar = name[name.Length - 2];
            char thirdLetterFromEnd = name[name.Length - 3];
            bool isFemale = (traits != null && traits.IndexOf('f') >= 0);
            // Female form of a surname ending in o-v or e-v: the surname
            // gets a trailing "a".
            if (name != null && isFemale && (penultimateChar == 'o' || penultimateChar == 'e') && lastChar == 'v') { return name + "a"; }
            if (isFemale && penultimateChar == 'i' && lastChar == 'n') { return name + "a"; }
            if (isFemale && penultimateChar == 'o' && lastChar == 'y') { return name.Substring(0, name.Length - 2) + "aya"; }
            if (thirdLetterFromEnd == 's' && penultimateChar == 'k' && lastChar == 'i')
            {
                if (isFemale) { return name.Substring(0, name.Length - 1) + "a"; }
                else { return name.Substring(0, name.Length - 1) + "j"; }

            }
            if (isFemale && lastChar == 'y') { return name.Substring(0, name.Length - 1) + "aya"; }
            return name;
        }
        /// <summary>
        /// Only a female name ending in ski is changed, with its final i replaced by aya. Every
        /// other name is returned as given.
        /// </summary>
        private string femPOL(IRng rng, string name, string traits)
        {
            char lastChar = name[name.Length - 1];
            char penultimateChar = name[name.Length - 2];
            char thirdLetterFromEnd = name[name.Length - 3];
            bool isFemale = (traits != null && traits.IndexOf('f') >= 0);
            if (name != null && thirdLetterFromEnd == 's' && penultimateChar == 'k' && lastChar == 'i')
            {
                if (isFemale) return name.Substring(0, name.Length - 1) + "aya";
            }
            return name;

        }
        /// <summary>
        /// A single GenerateInt(20) draw picks the variant. A result of 0 uses table2Pol with
        /// femPOL, and any other result uses table2Rus with femRUS. Both variants take table1 as
        /// their first table.
        /// </summary>
        public override string Generate(IRng rng, string traits, int level)
        {
            if (rng.GenerateInt(20) == 0)
            {
                return GenerateFirstLast(rng, table1, null, table2Pol, femPOL, traits);
            }
            return GenerateFirstLast(rng, table1, null, table2Rus, femRUS, traits);
        }
    }

    /// <summary>
    /// Old Norse based nation styling, with stylistic influences from other nordic traditions.
    /// </summary>
    public class NorseNameGenerator : NameGenerator
    {
        public override string ExportName => "norse";

        Dictionary<string, string[]> table1;
        Dictionary<string, string[]> table2;
        Dictionary<string, string[]> table3;

        public NorseNameGenerator()
        {
            this.table1 = GetTableFromData(ExportName, 0);
            this.table2 = GetTableFromData(ExportName, 1);
            this.table3 = GetTableFromData(ExportName, 2);
        }
        private string femNOR(IRng rng, string name, string traits)
        {
            // An empty or null name is swapped for a fixed placeholder before indexing. The length
            // checks on the next two lines substitute spaces, so names shorter than three
            // characters don't index out of range.
            if (!XDebug.Verify(!string.IsNullOrEmpty(name)))
            {
                name = "Ek";
            }
            char LST = name[name.Length - 1];
            char PST = name.Length > 1 ? name[name.Length - 2] : ' ';
            char TLFE = (name.Length > 2 ? name[name.Length - 3] : ' ');
            bool isFemale = (traits != null && traits.IndexOf('f') >= 0);
            // This branch handles names ending in son or sen. For female traits, a draw below 4
            // replaces the three-letter ending with one of three suffixes, so "Eriksson" with a
            // draw of 0 becomes "Eriksdóttir". Other draws, and any name without the 'f' trait,
            // return the name unchanged and skip the rule below.
            if (TLFE == 's' && (PST == 'o' || PST == 'e') && LST == 'n')
            {
                if (isFemale)
                {
                    int rnd = rng.GenerateInt(8);
                    if (rnd < 2) { return name.Substring(0, name.Length - 3) + "dóttir"; }
                    else if (rnd == 2) { return name.Substring(0, name.Length - 3) + "datter"; }
                    else if (rnd == 3) { return name.Substring(0, name.Length - 3) + "dotter"; }
                }
                return name;
            }
            // Any other female name under ten characters gets a suffix appended after dropping one
            // trailing s. For example, "Magnus" with a draw below 2 gives "Magnudóttir", and draws
            // of 4 and up leave the name unchanged.
            if (isFemale && name.Length < 10)
            {
                int lengthLessS = name.Length - (LST == 's' ? 1 : 0);
                int rnd = rng.GenerateInt(8);
                if (rnd < 2) { return name.Substring(0, lengthLessS) + "dóttir"; }
                else if (rnd == 2) { return name.Substring(0, lengthLessS) + "datter"; }
                else if (rnd == 3) { return name.Substring(0, lengthLessS) + "dotter"; }
            }
            return name;
        }
        /// <summary>
        /// Each attempt draws once from GenerateInt(100). Below 50 uses table1 and table2 with the
        /// femNOR rewrite, 50 to 89 pairs table1 with table3 and no rewrite, and higher draws
        /// return a single name from table1. A null result moves on to the next attempt, up to
        /// MaxAttempts.
        /// </summary>
        public override string Generate(IRng rng, string traits, int level)
        {
            for (int i = 0; i < MaxAttempts; i++)
            {
                int rnd = rng.GenerateInt(100);
                if (rnd < 50)
                {
                    var result = GenerateFirstLast(rng, table1, null, table2, femNOR, traits);
                    if (result != null) { return result; }
                }
                else if (rnd < 90)
                {
                    var result = GenerateFirstLast(rng, table1, table3, traits);
                    if (result != null) { return result; }
                }
                else
                {
                    var result = GenerateSingle(rng, table1, traits);
                    if (result != null) { return result; }
                }
            }
            // fallback
            XDebug.Verify(false);
            return "No Name";
        }
    }

    /// <summary>
    /// A Beast, incl. nation-styled beast names.
    /// </summary>
    public class BeastNameGenerator : NameGenerator
    {
        public override string ExportName => "beast";

        Dictionary<string, string[]> table1;
        Dictionary<string, string[]> table2;

        public BeastNameGenerator()
        {
            this.table1 = GetTableFromData(ExportName, 0);
            this.table2 = GetTableFromData(ExportName, 1);
        }
        public override string Generate(IRng rng, string traits, int level)
        {
            // Combines one entry from each of the two beast tables through the base
            // GenerateCompound helper.
            return GenerateCompound(rng, table1, table2, traits);
        }
    }

    /// <summary>
    /// Meso-American Name Generator, meant to evolke Olmec, Aztec, and Mayan imagery.
    /// </summary>
    public class MesoNameGenerator : NameGenerator
    {
        public override string ExportName => "meso";

        Dictionary<string, string[]> tableQ1;
        Dictionary<string, string[]> tableQ2;
        Dictionary<string, string[]> tableT;

        public MesoNameGenerator()
        {
            this.tableQ1 = GetTableFromData(ExportName, 0);
            this.tableQ2 = GetTableFromData(ExportName, 1);
            this.tableT = GetTableFromData(ExportName, 2);
        }
        public override string Generate(IRng rng, string traits, int level)
        {
            // Builds the name from tableQ1 and tableQ2 through the overload that takes no rewrite
            // function.
            return GenerateFirstLast(rng, tableQ1, tableQ2, traits);
        }
    }

    /// <summary>
    /// All HOLCSCIOS robots don't receive actual names, so they earn an enumerated id.
    /// </summary>
    public class HolcanNameGenerator : NameGenerator
    {
        public override string ExportName => "holcan";

        public override string Generate(IRng rng, string traits, int level)
        {
            // Levels below 5 get the UH- prefix, and 5 and above get UHA-. The 000 format pads the
            // number to at least three digits, so a draw of 7 gives "UH-007".
            if (level < 5)
            {
                return string.Format("UH-{0:000}", rng.GenerateInt(1, 999));
            }
            else
            {
                return string.Format("UHA-{0:000}", rng.GenerateInt(1, 999));
            }
        }
    }


    /// <summary>
    /// Used as fallback generator, incl. in cases of an error.
    /// </summary>
    public class TemplateNameGenerator : NameGenerator
    {
        public override string ExportName => "template";

        /// <summary>
        /// This table is filled in code by the constructor, so this generator does not depend on
        /// data loaded through GetTableFromData.
        /// </summary>
        Dictionary<string, string[]> table1 = new Dictionary<string, string[]>();

        public TemplateNameGenerator()
        {
            // make sure not to clobber data when copying/duplicating
            if (table1.Count > 0) { return; }
            table1.Add("", new string[] { "Name" });
            table1.Add("m", new string[] { "Male name" });
            table1.Add("f", new string[] { "Female name" });
        }
        public override string Generate(IRng rng, string traits, int level)
        {
            // Picks from the three fixed entries, choosing among them by the traits string inside
            // GenerateSingle.
            return GenerateSingle(rng, table1, traits);
        }
    }
}
