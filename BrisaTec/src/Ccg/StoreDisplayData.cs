/*
 * Describes how one store entry is shown: its text, art and prefab names, currency filter, and an
 * optional link to the SKU it sells.
 */
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class StoreDisplayData
    {
        public string Name;
        public GUID ItemLinkGuid;
        public string ProductDescription;
        public string ProductArt;
        public string ProductArtHighlight;
        public string DisplayName;
        public string ProductPrefab;
        public List<Currency> CurrencyFilter;
        public string ExtraText;
        public string DisplayPrefab;

        /// <summary>
        /// ItemLink is left out of serialization and is resolved from ItemLinkGuid after loading.
        /// It stays null when the GUID is invalid or not found.
        /// </summary>
        [System.NonSerialized]
        public StoreSkuData ItemLink;
    }
}
