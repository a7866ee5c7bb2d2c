/*
 * Holds the story finale's text and credits as an asset made from the Assets create menu, with
 * each piece of copy kept once in English and once in Russian. The fields are plain public data
 * with inline defaults; nothing in this type reads, checks or formats them.
 */
using System;
using UnityEngine;

namespace MoonThemedGame.Computer
{
    /// <summary>
    /// Story finale copy and credits. The visible name is an editor setting
    /// rather than a hard-coded UI string.
    /// </summary>
    [CreateAssetMenu(menuName = "Moon Game/Story Finale Content")]
    public sealed class StoryFinaleContent : ScriptableObject
    {
        /// <summary>
        /// One credits row: a single name shared by both languages, plus a role text per language
        /// whose lines are split by newline characters.
        /// </summary>
        [Serializable]
        public struct Credit
        {
            public string name;
            [TextArea] public string englishRole;
            [TextArea] public string russianRole;
        }

        /// <summary>
        /// Vector logo image for UI Toolkit; it has no default and stays null until set on the
        /// asset.
        /// </summary>
        public UnityEngine.UIElements.VectorImage logo;
        public string customer = "SCAV_BOT_AURINKO";

        [TextArea(5, 12)]
        public string english =
            "I lived a long life, long enough to get sick. You know how it goes in a machine? They begin to rust, but not physically, no, not like that... It starts from the head, in the brain, in the circulating tubes and optical fiber, diesel makes you shudder. My friend, please, take care of me.";

        [TextArea(5, 12)]
        public string russian =
            "Я прожил долгую жизнь, достаточно долгую, чтобы успеть приболеть. Знаешь как бывает у машин? Они начинают ржаветь, но не физически, нет, не физически... Это в голове, в мозгах, в циркулирующих трубках и оптоволокне, солярка пробирает до дрожи. Друг, пожалуйста, позаботься обо мне.";

        public string thanksEnglish = "Thank you";
        public string thanksRussian = "Спасибо тебе";

        /// <summary>
        /// These three entries only seed a new asset; an asset saved with its own array keeps that
        /// array instead.
        /// </summary>
        public Credit[] credits = new[]
        {
            new Credit
            {
                name = "CINDERMOSSVALE",
                englishRole = "3D ART\nGAME DESIGN\nEFFECTS / SHADERS",
                russianRole = "3D-ГРАФИКА\nГЕЙМДИЗАЙН\nЭФФЕКТЫ / ШЕЙДЕРЫ"
            },
            new Credit
            {
                name = "ORVEK",
                englishRole = "SOUND DESIGN\nMUSIC",
                russianRole = "ЗВУКОВОЙ ДИЗАЙН\nМУЗЫКА"
            },
            new Credit
            {
                name = "TALDRIN, PAVO",
                englishRole = "CODE\nSCENE SETTINGS",
                russianRole = "КОД\nНАСТРОЙКА СЦЕН"
            }
        };

        /// <summary>
        /// Both closing strings contain a newline, so their second line shows on its own row.
        /// </summary>
        public string closingEnglish = "Always have an apple from your jolly garden.\nDear Player.";
        public string closingRussian = "Пусть у тебя всегда будет яблоко из твоего весёлого сада.\nДорогой игрок.";
    }
}
