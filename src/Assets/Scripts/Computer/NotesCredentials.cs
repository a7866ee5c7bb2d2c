/*
 * Writes either login text or a repair guide onto a note's child TextMesh and keeps it matched to
 * language and font changes, in edit mode as well. Refresh configures the TextMesh, requests its
 * glyphs and swaps in a hidden per-note copy of the ink material whose texture follows the font
 * atlas. OnDisable puts the shared material back and destroys the copy. For guides, FitGuide
 * scales the text uniformly to fit a printable rectangle and pins its top-left corner; it runs in
 * Refresh and again in every LateUpdate.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace MoonThemedGame.Computer
{
    /// <summary>
    /// Editor-refreshable paper lettering. Normal notes print their login
    /// details; RepairGuide notes replace that body with the localized
    /// operator tutorial.
    /// </summary>
    [DisallowMultipleComponent]
    [ExecuteAlways]
    public sealed class NotesCredentials : MonoBehaviour
    {
        /// <summary>
        /// Auto picks the content from the object's name, as IsRepairGuide shows.
        /// </summary>
        public enum NoteContent { Auto, Credentials, RepairGuide }

        public NoteContent content = NoteContent.Auto;
        [Tooltip("Printable rectangle in this paper mesh's local units.")]
        public Vector2 guidePrintSize = new(0.00265f, 0.00363f);
        public Vector3 guidePrintOrigin = new(0.00115242f, -0.00042981f, -0.00008509f);
        public OperatorTutorialContent tutorial;
        public const string Login = "Apple", Password = "12345";
        public const string Message = "Login: Apple\nPassword: 12345\n\nDon't forget to change\nyour password after\nlogging in.";

        public Font font;
        public Material inkMaterial;
        public TextMesh lettering;

        Material instance;

        /// <summary>
        /// In Auto mode, only an object named "Notes(1)" counts as a guide; spaces are ignored and
        /// the match is case-insensitive.
        /// </summary>
        public bool IsRepairGuide =>
            content == NoteContent.RepairGuide ||
            content == NoteContent.Auto &&
            name.Replace(" ", "").Equals("Notes(1)", System.StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Uses the tutorial asset's guide when one exists, otherwise the built-in default for the
        /// current language.
        /// </summary>
        public string BodyText => IsRepairGuide ? (tutorial ? tutorial.Guide : (Loc.Russian
            ? OperatorTutorialContent.DefaultRussianGuide
            : OperatorTutorialContent.DefaultEnglishGuide)) : Text;

        public static string Text => Loc.F(
            "Login: {0}\nPassword: {1}\n\nDon't forget to change\nyour password after\nlogging in.", Login, Password);

        /// <summary>
        /// TextMesh bounds can change after the text or glyphs change, so fitting repeats every
        /// frame.
        /// </summary>
        void LateUpdate()
        { if (IsRepairGuide && lettering) FitGuide(); }

        void FitGuide()
        {
            Bounds local = lettering.GetComponent<MeshRenderer>().localBounds;
            // Empty text has zero-size bounds, and skipping it avoids dividing by zero.
            if (local.size.x <= 0f || local.size.y <= 0f) return;
            // A 0.00265 × 0.00363 print area with text bounds of 2 × 3 gives min(0.001325,
            // 0.00121) × 0.94 ≈ 0.00114. Here the height limits the scale, and 6% is left as
            // margin.
            float scale = 0.94f * Mathf.Min(guidePrintSize.x / local.size.x,
                                            guidePrintSize.y / local.size.y);
            Vector3 desiredScale = Vector3.one * scale;
            // TextMesh origin is its top-left. Aim that glyph corner at the
            // paper's own top-left and let the fitted bounds grow bottom-right.
            Vector3 desiredPosition = guidePrintOrigin - lettering.transform.localRotation
                * new Vector3(local.min.x * scale, local.max.y * scale, 0f);
            // Writes only when a value differs, so unchanged transforms are not rewritten every
            // frame.
            if (lettering.transform.localScale != desiredScale)
                lettering.transform.localScale = desiredScale;
            if (lettering.transform.localPosition != desiredPosition)
                lettering.transform.localPosition = desiredPosition;
        }

        void OnEnable()
        { Loc.Changed -= Refresh; Loc.Changed += Refresh; Font.textureRebuilt += OnFontRebuilt; Refresh(); }
        public void Refresh()
        {
            // Needs a font, an ink material and a lettering target; without any one of them the
            // note is left untouched.
            if (!font || !inkMaterial || !lettering) return;
            // Fall back to the tutorial asset in Resources.
            if (!tutorial) tutorial = Resources.Load<OperatorTutorialContent>("OperatorTutorialContent");
            lettering.font = font;
            // Provisional size; repair guides are rescaled by FitGuide.
            lettering.fontSize = 96; lettering.fontStyle = FontStyle.Bold;
            lettering.text = BodyText;
            lettering.color = new Color(0.012f, 0.010f, 0.008f, 1f);
            // Anchor at the upper left so FitGuide can place the text.
            lettering.anchor = TextAnchor.UpperLeft;
            lettering.alignment = TextAlignment.Left; lettering.richText = false;
            lettering.lineSpacing = 1.15f;
            // Requests the glyphs so the font atlas contains them before the text is drawn.
            font.RequestCharactersInTexture(BodyText, lettering.fontSize, lettering.fontStyle);
            if (IsRepairGuide) FitGuide();
            // Created once per note; HideAndDontSave keeps the copy out of the hierarchy and out
            // of saved scenes.
            if (!instance) instance = new Material(inkMaterial) { name = "Notes / printed ink", hideFlags = HideFlags.HideAndDontSave };
            MeshRenderer mr = lettering.GetComponent<MeshRenderer>();
            mr.sharedMaterial = instance;
            mr.shadowCastingMode = ShadowCastingMode.Off; mr.receiveShadows = false;
            UpdateAtlas();
        }
        /// <summary>
        /// A font rebuild can replace its atlas texture, so the copy's texture is reassigned.
        /// </summary>
        void OnFontRebuilt(Font rebuilt) { if (rebuilt == font) UpdateAtlas(); }
        void UpdateAtlas()
        {
            if (instance && font && font.material) instance.mainTexture = font.material.mainTexture;
        }
        void OnDisable()
        {
            Loc.Changed -= Refresh;
            Font.textureRebuilt -= OnFontRebuilt;
            if (lettering && inkMaterial) lettering.GetComponent<MeshRenderer>().sharedMaterial = inkMaterial;
            // Destroy is only allowed in play mode, so edit mode needs DestroyImmediate.
            if (instance) { if (Application.isPlaying) Destroy(instance); else DestroyImmediate(instance); }
            instance = null;
        }
    }
}
