/*
 * Shared key names for string-to-object value stores, plus factories that return a new empty
 * Dictionary or a new Dictionary holding the entries of another store.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


namespace BrisaTec.Ccg
{
    // Hard-coded keys, defined here to be documented in one place.
    static class EvalValueStore
    {
        public const string DamageDealt = "DamageDealt";
        public const string DamageTaken = "DamageTaken";

        public static IDictionary<string, object> Create() => new Dictionary<string, object>();
        public static IDictionary<string, object> Create(IDictionary<string, object> other) => new Dictionary<string, object>(other);
    }
}
