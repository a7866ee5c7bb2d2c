/*
 * Names every sound that the catalogue entries can key on. Members number from zero in listed
 * order, so inserting a member shifts the serialized values of all members after it.
 */
using MoonThemedGame.Repair;
using MoonThemedGame.Computer;
using MoonThemedGame.Scavenger;
using UnityEngine;
using UnityEngine.Audio;

namespace MoonThemedGame.Audio
{
    public enum Sound
    {
        MenuMusic, CreditsMusic,
        Radio11, Radio2, Radio3,
        BaseAmbient, AppleDestroyed, AppleEating, DoorSlide, GunDrop, GunPickup, GunReload, Gunshot,
        Hammer, HammerDrop, Button, Keyboard, LampDestroyed, Confirm, Icon, RobotCheck,
        /// <summary>
        /// Step1–Step4 must stay adjacent, because footsteps are picked as Step1 plus 0–3.
        /// </summary>
        Screwdriver, ScrewdriverDrop, Step1, Step2, Step3, Step4, SuspiciousApple, ToolPickup,
        ToolboxOpen, ScreenOn, Ventilation, Wrench, WrenchDrop, Crane, Pipe, Error,
        Escape, BigHover, PartDrop, PartPickup, GameDamage, GameReload, GameShot, GameStep,
        ZombieDeath, ZombieRoar, AppleThrow, MenuHover, Acceleration, BatteryLow,
        ConnectionLost, Engine, HackerLaugh, ItemGet, LosingConnection, Meteor, MoonAmbient,
        MoonRide, Radiation, Slowdown, RadioVoice, Bridge, DirtBang, GateOpen, MetalBang,
        ZombieBang, FenceBang, ConcreteRide, MetalRide, Dispenser, Flashlight, Connection, OperatorRoomAmbient,
        Interact, Bite, Cork, PistolDraw, PistolHolster, ToolRelease, ToolEquip, WrenchStroke, AltWrenchStroke,
    }
}
