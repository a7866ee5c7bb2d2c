/*
 * Plays footstep and landing sounds for a CharacterController body by summing its horizontal
 * displacement each frame. Blocked states reset the counters, such as a disabled controller, a
 * teleport-sized jump, menus, noclip or an inactive avatar. Airborne frames record air time and
 * peak fall speed. On landing, a thud plays if the fall was long and fast enough, and then steps
 * follow a distance and cooldown gate. pcGame replaces both sounds with one UI sound and ignores
 * body scale.
 */
using MoonThemedGame.Repair;
using MoonThemedGame.Interactions;
using MoonThemedGame.Computer;
using MoonThemedGame.Scavenger;
using UnityEngine;

namespace MoonThemedGame.Audio
{
    internal sealed class MovementAudio : MonoBehaviour
    {
        public bool pcGame;
        CharacterController motor;
        FirstPersonController human;
        LanriRaPlayer avatar;
        Vector3 before;
        float distance, next, airTime, fallSpeed;
        int step;

        void Start() { motor = GetComponent<CharacterController>(); human = GetComponent<FirstPersonController>(); avatar = GetComponent<LanriRaPlayer>(); before = transform.position; }

        void Update()
        {
            Vector3 move = Vector3.ProjectOnPlane(transform.position - before, Vector3.up);
            before = transform.position;
            float scale = pcGame ? 1 : Mathf.Max(0.1f, PlayerBody.Scale);
            // A jump over three scaled metres in one frame counts as a teleport, not a step.
            if (!motor || !motor.enabled || move.magnitude > 3 * scale || GameSettingsMenu.BlockGameplayInput || DeveloperConsole.BlockGameplayInput
                || human && (!human.enabled || human.Noclip)
                || avatar && (!avatar.enabled || !avatar.game || !avatar.game.GameplayActive))
            { distance = airTime = fallSpeed = 0; return; }

            if (!motor.isGrounded)
            { airTime += Time.deltaTime; fallSpeed = Mathf.Max(fallSpeed, -motor.velocity.y); distance = 0; return; }

            if (airTime > 0.15f && fallSpeed > 2 * scale)
            {
                if (pcGame) GameAudio.Ui(Sound.GameStep, 0.7f);
                else GameAudio.At(Sound.DirtBang, transform.position, Mathf.Clamp(fallSpeed / (10 * scale), 0.2f, 0.7f));
                // This holds off the next footstep so it does not stack on the landing.
                next = Time.time + 0.25f;
            }
            airTime = fallSpeed = 0;

            distance += move.magnitude;
            if (distance < 0.85f * scale || Time.time < next) return;

            // Walking and sprinting get distinct paces; scaled bodies keep step timing in sync.
            float speed = motor.velocity.magnitude / scale;
            next = Time.time + (speed > 5f ? 0.34f : 0.5f);
            distance = 0;
            if (pcGame) { GameAudio.Ui(Sound.GameStep, 0.7f); return; }
            GameAudio.At(Sound.Step1 + step, transform.position, 0.7f);
            // Adding 1–3 modulo 4 never repeats the same step clip twice in a row.
            step = (step + Random.Range(1, 4)) % 4;
        }
    }
}
