/*
 * Stores the bilingual lines of the operator's radio briefing and the paper repair guide, and
 * picks the language through Loc.Russian each time a value is read.
 */
using UnityEngine;

namespace MoonThemedGame.Computer
{
    /// <summary>Data-authored operator briefing and paper guide.</summary>
    [CreateAssetMenu(menuName = "Moon Game/Operator Tutorial")]
    public sealed class OperatorTutorialContent : ScriptableObject
    {
        /// <summary>
        /// One briefing line, with an English and a Russian version and a seconds value.
        /// </summary>
        [System.Serializable]
        public sealed class Line
        {
            [TextArea(2, 5)] public string english;
            [TextArea(2, 5)] public string russian;
            /// <summary>
            /// Returns the Russian text whenever Loc.Russian is true, even if that text is empty;
            /// there is no fallback to English.
            /// </summary>
            public string Text => Loc.Russian ? russian : english;
            /// <summary>
            /// Min keeps seconds at 1 or more only when edited in the inspector.
            /// </summary>
            [Min(1f)] public float seconds = 5f;
        }

        /// <summary>
        /// Serves both as the default for guideEnglish and as the text NotesCredentials uses when
        /// no tutorial asset is found.
        /// </summary>
        public const string DefaultEnglishGuide =
            "REPAIR ORDERS\n\n1  PC > MESSAGES.\n   Accept an order.\n2  Open SCAVENGER.\n   Collect marked parts.\n   Cargo: 2 parts.\n3  Return to base and\n   unload your cargo.\n4  Fit the missing parts.\n   Hammer wheel modules in.\n5  Hold TAB: toolbox.\n   Wrench: LMB + drag right.\n   Screwdriver: LMB +\n   clockwise circles.\n6  Tighten all fasteners.\n   Run the final test.\n   Crane collects after test.";

        public const string DefaultRussianGuide =
            "ПАМЯТКА ОПЕРАТОРА\n\n1  ПК > СООБЩЕНИЯ.\n   Примите заказ.\n2  Откройте СБОРЩИК.\n   Соберите детали\n   по меткам. Груз: 2.\n3  Вернитесь на базу\n   и выгрузите груз.\n4  Установите детали.\n   Колёсные модули\n   подбейте молотком.\n5  Зажмите TAB: тулбокс.\n   Ключ: ЛКМ + вправо.\n   Отвёртка: ЛКМ + круг\n   по часовой стрелке.\n6  Затяните крепления.\n   Проверьте бота.\n   После проверки: кран.";

        /// <summary>
        /// Four default lines for newly created assets; values saved in an asset take their place.
        /// </summary>
        public Line[] radioLines = new Line[] {
            new() { english = "Good morning, Operator A.",
                    russian = "Доброе утро, Оператор Я.", seconds = 3.2f },
            new() { english = "Unlike other lunar bases, your base is falling behind in mobile module repairs.",
                    russian = "В отличие от других лунных баз, ваша база отстаёт по показателям починки передвигаемых модулей.",
                    seconds = 6.5f },
            new() { english = "Pale Horse management is not particularly pleased with these results.",
                    russian = "Руководство Pale Horse не слишком довольно такими результатами.",
                    seconds = 5.3f },
            new() { english = "Take a seat at the computer. Accept orders in MESSAGES, then use the SCAVENGER to find spare parts.",
                    russian = "Садитесь за компьютер, принимайте заказы в СООБЩЕНИЯХ, а далее ищите запчасти при помощи СБОРЩИКА.",
                    seconds = 8f }
        };

        /// <summary>
        /// Both guide fields start from the built-in defaults and can be edited per asset.
        /// </summary>
        [TextArea(18, 24)]
        public string guideEnglish = DefaultEnglishGuide;
        [TextArea(18, 24)]
        public string guideRussian = DefaultRussianGuide;

        /// <summary>The paper guide in the current language.</summary>
        public string Guide => Loc.Russian ? guideRussian : guideEnglish;
    }
}
