/*
 * NameGenerator maps style keys to generator instances, which Init creates once under a lock after
 * loading the JSON name tables. A generator's constructor reads its tables through
 * GetTableFromData, so the data must be loaded before any generator is built. Generate(style)
 * looks up the instance and delegates to its own Generate, which combines tables through the
 * static helpers Pick, GenerateSingle, GenerateCompound and GenerateFirstLast. Each table maps a
 * trait key to an array of names; an entry with an empty key is eligible for any traits.
 */
using System;
using System.Collections.Generic;
using System.Text;

using BrisaTec.Util;

using UnityEngine;

namespace BrisaTec.Ccg
{
    public abstract class NameGenerator
    {
        /// <summary>
        /// MaxAttempts limits how often a helper redraws. MaxNameLen is the combined length a
        /// two-part name should fit within.
        /// </summary>
        public const int MaxAttempts = 20;
        public const int MaxNameLen = 18;

        public const string filename = "NameGenerators";

        /// <summary>
        /// s_lookup stays null until Init runs. s_lock serializes that first build across threads.
        /// </summary>
        public static Dictionary<string, NameGenerator> s_lookup = null;
        public static object s_lock = new object();

        private class NameGeneratorsData
        {
            /// <summary>
            /// The tables are indexed as data[generator ExportName][table index][trait key] to an
            /// array of names.
            /// </summary>
            public Dictionary<string, Dictionary<int, Dictionary<string, string[]>>> data = new Dictionary<string, Dictionary<int, Dictionary<string, string[]>>>();
        }

        private class NameGeneratorsCsv
        {
            public Dictionary<string, Dictionary<int, Dictionary<string, List<string>>>> data = new Dictionary<string, Dictionary<int, Dictionary<string, List<string>>>>();
        }

        /// <summary>
        /// Init loads the resource before creating any generator because the generators'
        /// constructors read the loaded tables. Later calls find s_lookup already set and do
        /// nothing.
        /// </summary>
        public static void Init()
        {
            lock (s_lock)
            {
                if (s_lookup == null)
                {
                    LoadFromResource();

                    s_lookup = new Dictionary<string, NameGenerator>();

                    s_lookup.Add("vampire", new VampireNameGenerator());
                    s_lookup.Add("beast", new BeastNameGenerator());
                    s_lookup.Add("demon", new DemonNameGenerator());
                    s_lookup.Add("meso", new MesoNameGenerator());
                    s_lookup.Add("slavic", new SlavicNameGenerator());
                    // Several style keys reuse a generator class. Each gets its own instance, but
                    // the tables come from the class's ExportName, so "circus" and "muse" draw
                    // from the vampire tables.
                    s_lookup.Add("circus", new VampireNameGenerator());
                    s_lookup.Add("trollemental", new NorseNameGenerator());
                    s_lookup.Add("valkyrie", new NorseNameGenerator());

                    s_lookup.Add("muse", new VampireNameGenerator());
                    s_lookup.Add("viking", new NorseNameGenerator());

                    s_lookup.Add("fey", new SlavicNameGenerator());

                    s_lookup.Add( "holcan", new HolcanNameGenerator() );
                }
            }
        }

        /// <summary>
        /// An unknown style fails the Verify and returns null.
        /// </summary>
        public static string Generate( IRng rng, string style, string traits, int level )
        {
            Init();

            NameGenerator ngen;
            s_lookup.TryGetValue( style, out ngen );
            if (!XDebug.Verify(ngen != null, "Missing name style: {0}", style))
            {
                return null;
            }
            return ngen.Generate( rng, traits, level );
        }

        public abstract string Generate( IRng rng, string traits, int level );

        public abstract string ExportName { get; }

        /// <summary>
        /// Walks the entries in dictionary order, remembering the last one with names, and stops
        /// after count plus one entries. With count 2, it returns the third entry if that one has
        /// names, otherwise the most recent non-empty entry before it, or null if there is none.
        /// </summary>
        private static string[] getRandomTable( IRng rng, Dictionary<string, string[]> table )
        {
            string[] workingArray = null;
            int count = rng.GenerateInt( table.Count );
            foreach (KeyValuePair<string, string[]> kv in table)
            {
                if (kv.Value != null && kv.Value.Length != 0)
                {
                    workingArray = kv.Value;
                }

                if (count-- <= 0)
                {
                    break;
                }
            }
            return workingArray;
        }

        /// <summary>
        /// Works as reservoir sampling over eligible entries. With {"": [a, b], "fire": [c]} and
        /// traits "fire", a or b is chosen first, then c replaces it when a draw below 3 lands
        /// under 1. If GenerateInt(n) is uniform below n, each name then has a one-in-three chance.
        /// </summary>
        public static string Pick( IRng rng, Dictionary<string, string[]> table, string traits )
        {
            string pickedName = null;

            int totalNames = 0;
            foreach (KeyValuePair<string, string[]> kv in table)
            {
                // Keys are matched with string.Contains, so a key such as "fire" also matches
                // traits like "fireball".
                if (string.IsNullOrEmpty( kv.Key ) ||
                    (!string.IsNullOrEmpty( traits ) && traits.Contains( kv.Key )))
                {
                    string[] nameChoices = kv.Value;
                    if (!XDebug.Verify(nameChoices != null && nameChoices.Length != 0))
                    {
                        continue;
                    }
                    totalNames += nameChoices.Length;
                    int index = rng.GenerateInt(totalNames);
                    if (index < nameChoices.Length)
                    {
                        pickedName = nameChoices[index];
                    }
                }
            }

            // When no entry fits the traits, a name is drawn from a randomly chosen table entry
            // instead.
            if (pickedName == null && table.Count > 0)
            {
                string[] randomNames = getRandomTable(rng, table);
                if (randomNames != null && randomNames.Length != 0)
                {
                    pickedName = randomNames[rng.GenerateInt(randomNames.Length)];
                }
            }

            XDebug.Verify(pickedName != null);
            return pickedName;
        }

        /// <summary>
        /// Returns the first non-null pick within MaxAttempts tries, or an empty string if every
        /// try fails.
        /// </summary>
        public static string GenerateSingle( IRng rng, Dictionary<string, string[]> table, string traits )
        {
            StringBuilder strFirstName = new StringBuilder();
            for (int tries = 0; tries < MaxAttempts; ++tries)
            {
                string fname = Pick( rng, table, traits );
                if (XDebug.Verify(fname != null))
                {
                    strFirstName.Length = 0;
                    strFirstName.Append( fname );
                    break;
                }
            }
            XDebug.Verify(strFirstName.Length > 0);
            return strFirstName.ToString();
        }

        /// <summary>
        /// A pair that XString.CompareN reports equal over 3 is redrawn without the length check.
        /// The loop stops once the name fits MaxNameLen, including an empty builder after a failed
        /// pick, and otherwise returns the last, overlong name.
        /// </summary>
        public static string GenerateCompound(IRng rng,
            Dictionary<string, string[]> table1, Dictionary<string, string[]> table2, string traits)
        {
            StringBuilder strCompoundName = new StringBuilder();
            for (int tries = 0; tries < MaxAttempts; ++tries)
            {
                string fname = Pick( rng, table1, traits );
                string sname = Pick( rng, table2, traits );
                if (XDebug.Verify(fname != null && sname != null))
                {
                    if (XString.CompareN( fname, sname, 3 ) == 0)
                    {
                        continue;
                    }
                    strCompoundName.Length = 0;
                    strCompoundName.Append( fname );
                    strCompoundName.Append( sname );
                }

                if (strCompoundName.Length <= MaxNameLen)
                {
                    break;
                }
            }
            XDebug.Verify(strCompoundName.Length > 0);
            return strCompoundName.ToString();
        }

        /// <summary>
        /// Works like GenerateCompound but puts a space between the two parts, which counts toward
        /// MaxNameLen.
        /// </summary>
        public static string GenerateFirstLast(IRng rng,
            Dictionary<string, string[]> table1, Dictionary<string, string[]> table2, string traits)
        {
            StringBuilder strFullName = new StringBuilder();
            for (int tries = 0; tries < MaxAttempts; ++tries)
            {
                string fname = Pick( rng, table1, traits );
                string sname = Pick( rng, table2, traits );
                if (XDebug.Verify(fname != null && sname != null))
                {
                    if (XString.CompareN( fname, sname, 3 ) == 0)
                    {
                        continue;
                    }
                    strFullName.Length = 0;
                    strFullName.Append( fname );
                    strFullName.Append( ' ' );
                    strFullName.Append( sname );
                }

                if (strFullName.Length <= MaxNameLen)
                {
                    break;
                }
            }
            XDebug.Verify(strFullName.Length > 0);
            return strFullName.ToString();
        }

        /// <summary>
        /// The mutators run on the picked names before the null check, so they can receive a null
        /// name, and their output is what gets compared and measured.
        /// </summary>
        public static string GenerateFirstLast(IRng rng,
            Dictionary<string, string[]> table1, Func<IRng, string, string, string> mutate1,
            Dictionary<string, string[]> table2, Func<IRng, string, string, string> mutate2,
            string traits)
        {
            StringBuilder strFullName = new StringBuilder();
            for (int tries = 0; tries < MaxAttempts; ++tries)
            {
                string fname = Pick(rng, table1, traits);
                if (mutate1 != null)
                {
                    fname = mutate1(rng, fname, traits);
                }
                string sname = Pick(rng, table2, traits);
                if (mutate2 != null)
                {
                    sname = mutate2(rng, sname, traits);
                }
                if (XDebug.Verify(fname != null && sname != null))
                {
                    if (XString.CompareN(fname, sname, 3) == 0)
                    {
                        continue;
                    }
                    strFullName.Length = 0;
                    strFullName.Append(fname);
                    strFullName.Append(' ');
                    strFullName.Append(sname);
                }

                if (strFullName.Length <= MaxNameLen)
                {
                    break;
                }
            }
            XDebug.Verify(strFullName.Length > 0);
            return strFullName.ToString();
        }

        /// <summary>
        /// Writes 1000 names for traits "m" and then 1000 for "f", each with a random level from
        /// GenerateInt(1, 10), using an Rng seeded with 0 so that runs repeat.
        /// </summary>
        public void Test( StringBuilder strb )
        {
            Rng rng = new Rng(0);
            for (int ii = 0; ii < 1000; ++ii)
            {
                strb.AppendFormat("{0}: {1}\n", ii, Generate(rng, "m", rng.GenerateInt(1, 10)));
            }
            for (int ii = 0; ii < 1000; ++ii)
            {
                strb.AppendFormat("{0}: {1}\n", ii, Generate(rng, "f", rng.GenerateInt(1, 10)));
            }
        }

        /// <summary>
        /// Tests each ExportName once, so styles that share a class, such as vampire, circus and
        /// muse, produce a single report.
        /// </summary>
        public static void TestAll()
        {
            Init();
            HashSet<string> nameStyles = new HashSet<string>();
            foreach (KeyValuePair<string, NameGenerator> kv in s_lookup)
            {
                if (!nameStyles.Contains(kv.Value.ExportName))
                {
                    StringBuilder strb = new StringBuilder();
                    strb.AppendFormat("Test name generator: {0}\n", kv.Value.ExportName);
                    kv.Value.Test(strb);
                    XDebug.Log(strb.ToString());
                    nameStyles.Add(kv.Value.ExportName);
                }
            }
        }

        private static NameGeneratorsData data = null;
        /// <summary>
        /// Replaces any loaded tables with the data read from the resource, with versioning turned
        /// on.
        /// </summary>
        public static void LoadFromResource()
        {
            data = Json.FromJsonResouceFile<NameGeneratorsData>(filename, true, Json.OptionFlags.PerformVersioning);
        }

        /// <summary>
        /// Returns null when the generator name or index is missing at any level, after failing the
        /// Verify.
        /// </summary>
        protected static Dictionary<string, string[]> GetTableFromData(string namegen, int index)
        {
            if (!XDebug.Verify(data != null
                && data.data != null
                && data.data.ContainsKey(namegen)
                && data.data[namegen] != null
                && data.data[namegen].ContainsKey(index)
                && data.data[namegen][index] != null))
            {
                return null;
            }
            return data.data[namegen][index];
        }
    }

    public class VampireNameGenerator : NameGenerator
    {
        private Dictionary<string, string[]> table1;
        private Dictionary<string, string[]> table2;

        public override string ExportName { get { return "vampire"; } }

        public VampireNameGenerator()
        {
            table1 = GetTableFromData(ExportName, 0);
            table2 = GetTableFromData(ExportName, 1);
        }

        /// <summary>
        /// Builds a first-and-last name from tables 0 and 1; level is not used.
        /// </summary>
        public override string Generate(IRng rng, string traits, int level)
        {
            return GenerateFirstLast(rng, table1, table2, traits);
        }
    }

    public class DemonNameGenerator : NameGenerator
    {
        private Dictionary<string, string[]> table1;
        private Dictionary<string, string[]> table2;
        private Dictionary<string, string[]> table3;
        private Dictionary<string, string[]> table4;

        public override string ExportName { get { return "demon"; } }

        public DemonNameGenerator()
        {
            table1 = GetTableFromData(ExportName, 0);
            table2 = GetTableFromData(ExportName, 1);
            table3 = GetTableFromData(ExportName, 2);
            table4 = GetTableFromData(ExportName, 3);
        }

        /// <summary>
        /// Draws one name from table 0 only; level is not used.
        /// </summary>
        public override string Generate(IRng rng, string traits, int level)
        {
            return GenerateSingle(rng, table1, traits);
        }
    }
}
