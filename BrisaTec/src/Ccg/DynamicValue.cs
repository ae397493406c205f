/*
 * Maps each DynamicValueType to a fixed aggregation function through a static table that the
 * static constructor fills. Get looks up the entry by the enum's integer value. Attack and Health
 * combine by addition, and None yields 0 for any inputs.
 */
using System;

namespace BrisaTec.Ccg
{
    public struct DynamicValue
    {
        public readonly DynamicValueType DynamicValueType;

        public readonly Func<int, int, int> AggregationFn;

        /// <summary>
        /// The table is sized by the number of enum names, so Get relies on values running from 0
        /// to n-1. Unregistered types keep a default entry with a null AggregationFn.
        /// </summary>
        public static readonly DynamicValue[] Values = new DynamicValue[System.Enum.GetNames(typeof(DynamicValueType)).Length];

        static DynamicValue()
        {
            Register(DynamicValueType.None, AssertFalse);
            Register(DynamicValueType.Attack, Sum);
            Register(DynamicValueType.Health, Sum);
        }

        private DynamicValue(DynamicValueType type, Func<int, int, int> aggregationFn)
        {
            DynamicValueType = type;
            AggregationFn = aggregationFn;
        }

        public static DynamicValue Get(DynamicValueType type)
        {
            return Values[(int)type];
        }

        private static void Register(DynamicValueType type, Func<int, int, int> aggregationFn)
        {
            Values[(int)type] = new DynamicValue(type, aggregationFn);
        }

        private static int AssertFalse(int a, int b)
        {
            return 0;
        }

        private static int Sum(int a, int b)
        {
            return a + b;
        }
    }
}
