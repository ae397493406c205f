/*
 * Chooses loading tips at random, weighted by each tip's Weight, while avoiding recent repeats.
 * Initialize must run first: it rebuilds the pool from the tip database, keeping only tips whose
 * key localizes to non-empty text and whose condition, if present, evaluates nonzero for the given
 * context. Pick draws from that pool and remembers recent results.
 */
using BrisaTec.Util;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class LoadingTipsPicker
    {
        static LoadingTipsPicker instance = null;
        public static LoadingTipsPicker Instance
        {
            get
            {
                if (instance == null)
                    instance = new LoadingTipsPicker();

                return instance;
            }
        }

        IRng Rng = new Rng(BrisaTec.Util.Rng.GetClockSeed());
        Picker<LoadingTipData> Picker = new Picker<LoadingTipData>(GetWeight);
        List<LoadingTipData> LastPicks = new List<LoadingTipData>();
        int RetryMax = 100;
        int LastPicksMax = 10;

        public void Initialize(ref SActivationContext pickerContext)
        {
            Picker.Clear();

            foreach (var tip in LoadingTipsDatabase.Instance.Tips)
            {
                if (string.IsNullOrEmpty(tip.StringKey) || string.IsNullOrEmpty(Localization.Get(tip.StringKey)))
                    continue;

                // If the tip has a condition, evaluate it.
                if (tip.EvalCondition != null)
                {
                    if (tip.EvalCondition.Evaluate(ref pickerContext) == 0)
                        continue;
                }

                Picker.Add(tip);
            }
        }

        public LoadingTipData Pick()
        {
            LoadingTipData picked = null;
            if (Picker.Count > 0)
            {
                for (int retry = 0; retry < RetryMax; retry++)
                {
                    picked = Picker.Pick(Rng);
                    if (!LastPicks.Contains(picked))
                    {
                        // The oldest entry is dropped only once the history exceeds LastPicksMax,
                        // so after the add it holds up to 11 tips.
                        if (LastPicks.Count > LastPicksMax && LastPicks.Count > 0)
                            LastPicks.RemoveAt(0);

                        LastPicks.Add(picked);
                        return picked;
                    }
                }
            }

            // Null for an empty pool; if all 100 draws hit recent picks, the last draw is returned
            // without being recorded.
            return picked;
        }

        static int GetWeight(LoadingTipData data)
        {
            if( data != null)
                return (int)(data.Weight * 10000);

            return 1;
        }
    }

}
