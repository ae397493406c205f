/*
 * Pair of coin and pack counts.
 */
using UnityEngine;

namespace BrisaTec.Ccg
{
    public struct TourCash
    {
        public int coin;
        public int packs;
    }
}
