/*
 * A carried hammer. Each frame it casts a ray along the hand's forward axis and looks for a part
 * that sticks out of any RepairRobotTarget within Reach. A click, once the cooldown has run out,
 * plays the hammer sound and strikes that part. A short swing animation tilts the tool and thrusts
 * it forward, and the hint counts hits done out of RepairRobotTarget.HammerHits.
 */
using MoonThemedGame.Audio;
using UnityEngine;
namespace MoonThemedGame.Repair
{
    public sealed class RepairTool : RepairCarryable
    {
        public string displayName = "HAMMER";
        static float Reach => 2.6f * PlayerBody.Scale;
        RepairRobotTarget robot; GameObject target;
        float swing, cooldown;
        protected override bool AlignInHand => true;
        protected override Vector3 HoldOffset => new(.26f, -.22f, .50f);
        public override string Prompt => Loc.F("E — Take {0}", Loc.T(displayName));
        protected override void Carry()
        {
            Ray ray = new(hand.transform.position, hand.transform.forward);
            target = null; robot = null;
            // The first robot that reports a part wins and the loop stops there, so with
            // overlapping robots the choice follows the unsorted find order.
            foreach (RepairRobotTarget owner in Object.FindObjectsByType<RepairRobotTarget>(FindObjectsSortMode.None))
            {
                GameObject part = owner.FindProud(ray, Reach);
                if (part) { target = part; robot = owner; break; }
            }
            cooldown -= Time.deltaTime;
            if (MouseClicked() && cooldown <= 0)
            {
                swing = 1; GameAudio.At(Sound.Hammer,
                    target ? target.transform.position : transform.position);
                // A click still swings with no target. The .35 s cooldown allows about 2.9 strikes
                // per second.
                cooldown = .35f;
                if (target) robot.Strike(target);
            }
            // swing falls from 1 to 0 in .25 s. sin(swing·π) rises to 1 halfway through and then
            // falls back, so the tool tilts up to 55° about the hand's right axis and moves up to
            // .08 × PlayerBody.Scale forward.
            swing = Mathf.MoveTowards(swing, 0, Time.deltaTime * 4);
            float wave = Mathf.Sin(swing * Mathf.PI);
            transform.rotation = Quaternion.AngleAxis(-55 * wave, hand.transform.right)
                               * transform.rotation;
            transform.position += hand.transform.forward * (.08f * wave * PlayerBody.Scale);
        }
        protected override string CarryHint => !target ? Loc.T("Aim at a part that sticks out")
            : robot.SpecialStep && robot.SpecialStep.PendingFor(target) ? robot.SpecialStep.Instruction
            : Loc.F("LMB — knock the part in  {0}/{1}", RepairRobotTarget.HammerHits - robot.HitsLeft(target), RepairRobotTarget.HammerHits);
    }
}
