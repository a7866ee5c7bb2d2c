/*
 * A bay button whose prompt, in Russian or English, gives the first reason the crane can't collect
 * the robot. The checks run in order: crane missing or not ready, crane busy, no robot, robot not
 * settled, robot not ready, the last split by whether it is dismantling.
 */
using MoonThemedGame.Audio;
using MoonThemedGame.Interactions;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>The physical bay button that calls the crane to collect the robot.</summary>
    [DisallowMultipleComponent]
    public sealed class CraneCallButton : Interactable
    {
        public RepairCranePickup crane;
        public override string Prompt
        {
            get
            {
                var russian = Loc.Russian;
                if (!crane || !crane.IsReady || !crane.dropper) return russian ? "Кран недоступен" : "Crane offline";
                if (crane.IsBusy) return russian ? "Кран занят" : "Crane is busy";
                var robot = crane.dropper.CurrentRobot;
                if (!robot) return russian ? "На посту нет робота" : "No robot in the bay";
                if (!robot.IsSettled) return russian ? "Дождитесь приземления" : "Wait for the robot to land";
                if (!robot.ReadyForCollection) return robot.IsDismantling ? (russian ? "Сначала разберите бота" : "Dismantle the robot first") : (russian ? "Сначала завершите ремонт" : "Finish repairing the robot");
                return russian ? "[E] Вызвать кран" : "[E] Call crane";
            }
        }
        /// <summary>
        /// The button sound plays even when the crane refuses, and the prompt's checks are not
        /// repeated here, so collection rests on TryCollect.
        /// </summary>
        public override void Interact()
        {
            GameAudio.At(Sound.Button, transform.position, 1f);
            if (crane) crane.TryCollect();
        }
    }
}
