/*
 * Holds one store SKU: its prices, refund penalty, purchase cap, offer duration, and the action it
 * triggers along with that action's string parameter. PostProcess must run after loading to fill
 * ActionValueInt, which action handlers read instead of parsing ActionValue themselves.
 */
using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class StoreSkuData
    {
        public GUID Guid;
        public string Name;
        public int PriceGold;
        public int PriceMythril;
        public int PriceEmblem;
        public decimal PriceUsd;
        public int RefundPenaltyMythril;
        public string Description;
        public int PurchaseCap;
        public TimeSpan OfferDuration;
        public StoreAction Action;
        public string ActionValue;

        public uint ShortId 
        { 
            // ShortId keeps only the low 32 bits of the GUID, so two different GUIDs can share a
            // ShortId.
            get { return BitMath.GetLowDword(Guid.ToUInt64()); }
        }
        public bool IsFree
        {
            // A SKU counts as free only when all four prices are zero.
            get { return (PriceGold == 0) && (PriceMythril == 0) && (PriceEmblem == 0) && (PriceUsd == decimal.Zero); }
        }

        [NonSerialized]
        public int ActionValueInt;

        public void PostProcess()
        {
            // The TryParse result is ignored. A non-numeric or empty ActionValue leaves
            // ActionValueInt at 0, which the mythril handler then rejects.
            Int32.TryParse(ActionValue, out this.ActionValueInt);
        }

        public int GetPrice(Currency currency)
        {
            switch(currency)
            {
                case Currency.Gold:
                    return PriceGold;

                case Currency.Mythril:
                    return PriceMythril;

                case Currency.Emblem:
                    return PriceEmblem;

                // Essence and any unhandled currency raise a verification failure and then return
                // a price of 0 rather than throwing.
                case Currency.Essence:
                    XDebug.Verify(false, "Store items don't cost essence");
                    return 0;

                default:
                    XDebug.Verify(false, "Unhandled currency: {0}", currency);
                    return 0;
            }
        }
    }
}
