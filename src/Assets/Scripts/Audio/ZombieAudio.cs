using MoonThemedGame.Repair;
using UnityEngine;

namespace MoonThemedGame.Audio
{
    internal sealed class ZombieAudio : MonoBehaviour
    {
        ZombieActor actor;
        int hits;
        bool dead;
        float roarAt, reactAt;

        /// <summary>
        /// The first ambient roar comes 18–35 s after spawn, since integer Random.Range excludes
        /// its upper bound.
        /// </summary>
        void Start() { actor = GetComponent<ZombieActor>(); roarAt = Time.time + Random.Range(18, 36); }

        void Update()
        {
            if (!actor || Interactions.GameSettingsMenu.BlockGameplayInput || Time.timeScale <= 0) return;
            // The dead flag makes the death sound play only once.
            if (actor.IsDead) { if (!dead) GameAudio.Zombie(actor, Sound.ZombieDeath); dead = true; return; }
            // Several hits between frames count as one reaction chance.
            if (actor.ShotsReceived != hits)
            {
                hits = actor.ShotsReceived;
                // Each actor reacts at most once per twelve seconds, and "just got hit" also resets its
                // next ambient groan to a fresh 28-50s delay so it never reads as roar-spam.
                if (Time.time >= reactAt && Random.value < 0.4f)
                { GameAudio.Zombie(actor, Sound.ZombieRoar); reactAt = Time.time + 12; roarAt = Time.time + Random.Range(28, 50); }
            }
            // Ambient roars need the actor enabled. A hit reaction also pushes this one back.
            if (actor.enabled && Time.time > roarAt)
            { GameAudio.Zombie(actor, Sound.ZombieRoar); reactAt = Time.time + 12; roarAt = Time.time + Random.Range(28, 50); }
        }
    }
}
