/*
 * Per-company settings for one tradable stock: display name, good and bad headlines in both
 * languages, starting price and volatility.
 */
using System;
using UnityEngine;

namespace MoonThemedGame.Computer
{
    [Serializable]
    public sealed class MoneyGetStock
    {
        public string company;
        public string goodNews;
        public string goodNewsRu;
        public string badNews;
        public string badNewsRu;
        [Min(.5f)] public float startingPrice = 8f;
        [Range(.005f, .15f)] public float volatility = .04f;
    }
}
