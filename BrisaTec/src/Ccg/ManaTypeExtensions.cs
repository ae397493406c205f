/*
 * Builds a static table, indexed by (int)ManaType, that maps each mana type to a single character
 * code and a localization token. The static constructor fills it once, before first use.
 */
using System;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using ParamGuard = BrisaTec.Util.ParamGuard;

namespace BrisaTec.Ccg {
    public static class ManaTypeExtensions {
        /// <summary>
        /// Sized for every mana type. A type with no AddEntry call keeps a null slot, and a second
        /// AddEntry for the same type overwrites the first.
        /// </summary>
        public static readonly ManaTypeTextMappingEntry[] ManaTypeToTextEntry = new ManaTypeTextMappingEntry[ManaTypes.TotalManaTypes];

        private static void AddEntry(ManaType manaType, char charCode, String localizationMatch) {
            ManaTypeTextMappingEntry entry = new ManaTypeTextMappingEntry(manaType, charCode, localizationMatch);
            ManaTypeToTextEntry[(int)manaType] = entry;
        }

        static ManaTypeExtensions() {
            AddEntry(ManaType.Clear, (Char)1, "%ManaC");
            AddEntry(ManaType.Blue, (Char)2, "%ManaB");
            AddEntry(ManaType.Yellow, (Char)3, "%ManaY");
            AddEntry(ManaType.Red, (Char)4, "%ManaR");
            AddEntry(ManaType.Green, (Char)5, "%ManaG");
            AddEntry(ManaType.Orange, (Char)6, "%ManaO");
            AddEntry(ManaType.Purple, (Char)7, "%ManaP");
        }
    }

    public class ManaTypeTextMappingEntry {
        public readonly ManaType ManaType;
        public readonly Char CharCode;
        public readonly String LocalizationMatch;

        public String FormattedCharCode {
            // Wraps the character between a literal backslash-2 marker and a backslash-0 marker.
            get { return $"\\2{CharCode}\\0"; }
        }

        public ManaTypeTextMappingEntry(ManaType manaType, Char charCode, String localizationMatch) {
            ManaType = manaType;
            CharCode = charCode;
            LocalizationMatch = localizationMatch;
        }
    }
}
