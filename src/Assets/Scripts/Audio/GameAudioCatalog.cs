/*
 * A ScriptableObject maps each Sound to a clip, a volume and optional variant clips, and also
 * holds the radio volume and per-track gains. Lookups take the first entry whose sound matches;
 * with no match, the clip is null and the volume falls back to 0.65. RoverSurfaceAudio sorts
 * raycast hits into ride sounds by bridge parentage and material name. It resolves the exact
 * sub-mesh material so that multi-material meshes classify per face.
 */
using System;
using UnityEngine;

namespace MoonThemedGame.Audio
{
    [CreateAssetMenu(menuName = "Moon Game/Audio Catalogue")]
    public sealed class GameAudioCatalog : ScriptableObject
    {
        public Entry[] entries = Array.Empty<Entry>();
        /// <summary>
        /// PickClip counts as candidates the main clip and each non-null variant that differs from
        /// the last pick, rolls an index and walks them in the same order. Example: clip A,
        /// variants B and C, last pick B gives candidates A and C; a roll of 1 returns C and
        /// remembers it.
        /// </summary>
        [Serializable] public sealed class Entry { public Sound sound; public AudioClip clip; [Range(0f, 1f)] public float volume = 0.65f; [Tooltip("Optional alternatives, chosen together with the main clip without immediate repeats.")] public AudioClip[] variants = Array.Empty<AudioClip>(); [NonSerialized] AudioClip previous; public AudioClip PickClip()
            {
                if (variants == null || variants.Length == 0) return clip;
                int count = (clip && clip != previous) ? 1 : 0; foreach (var c in variants) if (c && c != previous) count++;
                // If the only usable clip was also the last pick, that clip repeats rather than
                // returning nothing.
                if (count == 0) return previous ? previous : clip; int roll = UnityEngine.Random.Range(0, count); if (clip && clip != previous) { if (roll-- == 0) return previous = clip; }
                foreach (var c in variants) if (c && c != previous) { if (roll-- == 0) return previous = c; } return clip;
            } }
        [Header("Radio only (independent of menu/credits music)"), Range(0f, 1f)]
        public float radioVolume = 0.3f;
        [Tooltip("Loudness matching: radio11, radio2, radio3, menu theme 2, HappySong.")]
        public float[] radioTrackGains = { 1, 1, 1, 1, 1 };

        public AudioClip Clip(Sound sound) => Array.Find(entries, e => e.sound == sound)?.PickClip();
        public float Volume(Sound sound) => Array.Find(entries, e => e.sound == sound)?.volume ?? 0.65f;
        /// <summary>
        /// Builds a new array on each read, and each slot advances that entry's no-repeat memory.
        /// </summary>
        public AudioClip[] RadioTracks => new[]
        { Clip(Sound.Radio11), Clip(Sound.Radio2), Clip(Sound.Radio3), Clip(Sound.MenuMusic), Clip(Sound.CreditsMusic) };
    }

    public static class RoverSurfaceAudio
    {
        /// <summary>
        /// A bridge parent wins over any material. "concrete" is tested before the metal words, so
        /// a name holding both becomes ConcreteRide.
        /// </summary>
        public static Sound Kind(RaycastHit hit)
        {
            if (!hit.collider) return Sound.MoonRide;
            if (hit.collider.GetComponentInParent<Scavenger.LocationBridge>()) return Sound.MetalRide;
            var mat = MaterialAt(hit);
            string n = mat ? mat.name.ToLowerInvariant() : "";
            if (n.Contains("concrete") || n.Contains("бетон")) return Sound.ConcreteRide;
            if (n.Contains("metal") || n.Contains("cargo") || n.Contains("steel") || n.Contains("iron")) return Sound.MetalRide;
            return Sound.MoonRide;
        }

        /// <summary>The actual ground surface has a material or terrain-layer cue for loose regolith.</summary>
        public static bool LooseGround(RaycastHit hit)
        {
            // Loose ground is reported only for hits that Kind leaves as MoonRide. Terrain
            // colliders always count, and other hits match on their collider and material names
            // together.
            if (!hit.collider || Kind(hit) != Sound.MoonRide) return false;
            if (hit.collider is TerrainCollider) return true;
            var mat = MaterialAt(hit);
            string n = (hit.collider.name + " " + (mat ? mat.name : "")).ToLowerInvariant();
            return n.Contains("land") || n.Contains("terrain") || n.Contains("ground") || n.Contains("dirt") || n.Contains("moon") || n.Contains("regolith") || n.Contains("rock") || n.Contains("sand") || n.Contains("грунт");
        }

        static Material MaterialAt(RaycastHit hit)
        {
            var renderer = hit.collider.GetComponent<Renderer>();
            if (!renderer) renderer = hit.collider.GetComponentInParent<Renderer>();
            if (!renderer) return null; var materials = renderer.sharedMaterials;
            if (materials.Length == 0) return null;
            int subMesh = 0;
            if (hit.collider is MeshCollider meshCollider && meshCollider.sharedMesh && hit.triangleIndex >= 0)
            {
                // A zero face index is valid, so subtract counts before resolving the triangle sub-mesh.
                long triangleVertex = hit.triangleIndex * 3L;
                for (int s = 0; s < meshCollider.sharedMesh.subMeshCount; s++)
                {
                    long count = meshCollider.sharedMesh.GetIndexCount(s);
                    if (triangleVertex < count) { subMesh = s; break; }
                    triangleVertex -= count;
                }
            }
            // The clamp covers meshes with more sub-meshes than materials.
            return materials[Mathf.Min(subMesh, materials.Length - 1)];
        }
    }
}
