/*
 * Asset holding the trading app's settings: shop price, quote interval and stocks. MoneyGetApp
 * loads it from Resources when none is assigned.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace MoonThemedGame.Computer
{
    [CreateAssetMenu(menuName = "Moon Game/MoneyGetApp Content")]
    public sealed class MoneyGetContent : ScriptableObject
    {
        public string Title => Loc.Russian ? "ДенежноеДрево" : "MoneyGetApp";
        public string Description => Loc.Russian ? "Лунная биржа. Лонги, шорты, прибыль и убытки." : "Lunar stock exchange. Go long or short. Win or lose credits.";
        public GameObject shopModel;
        public VectorImage desktopIcon;
        [Min(1)] public int price = 40;
        /// <summary>
        /// MoneyGetApp also clamps intervals below half a second.
        /// </summary>
        [Min(.5f)] public float quoteInterval = 3f;
        public MoneyGetStock[] stocks;
    }
}
