using System.Collections.Generic;
using MoonThemedGame.Computer;
using UnityEngine;

namespace MoonThemedGame.Repair
{
    /// <summary>
    /// The final order runs the repair backwards: once AURINKO has landed every module is held by tight
    /// fasteners, which are loosened with the wrench and the screwdriver before the module comes off.
    /// With all modules removed the robot thanks the operator, and the crane takes what is left of it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class AurinkoDismantling : MonoBehaviour
    {
        private RepairRobotTarget robot;
        private readonly List<AurinkoModule> modules = new List<AurinkoModule>();
        private bool prepared, thanked;

        /// <summary>
        /// Only English and Russian are offered; the choice follows Loc.Russian.
        /// </summary>
        private static string T(string english, string russian) => Loc.Russian ? russian : english;

        /// <summary>
        /// Destroyed modules count as removed. Once prepared, a robot with no active slots is
        /// complete at once.
        /// </summary>
        public bool Complete => prepared && modules.TrueForAll(module => !module || module.Removed);

        public string Status
        {
            get
            {
                if (!prepared) return T("AURINKO [LANDING]\nWait until the robot has landed", "AURINKO [ПОСАДКА]\nДождитесь, пока робот приземлится");
                if (Complete) return T("AURINKO dismantled\nCall the crane at the red button", "AURINKO разобран\nВызовите кран красной кнопкой");
                int removed = modules.FindAll(module => !module || module.Removed).Count;
                return T("DISMANTLE AURINKO", "РАЗОБРАТЬ AURINKO") + $"  {removed}/{modules.Count}\n" +
                    T("Loosen the nuts with the wrench and the screws with the screwdriver,\nthen remove each module",
                      "Открутите гайки ключом и винты отвёрткой,\nзатем снимите каждую деталь");
            }
        }

        public void Configure(RepairRobotTarget target)
        {
            robot = target;
            // Registers with the story flow only if one is active; without it the dismantling
            // still works, but no story step follows.
            if (StationStoryFlow.Active) StationStoryFlow.Active.BeginAurinko(this);
        }

        private void Update()
        {
            if (!robot) return;
            // Preparation waits for the robot to accept repairs, and happens only once.
            if (!prepared && robot.Accepts) Prepare();
            // The thank-you is sent once, on the first frame that all modules are removed.
            if (!thanked && Complete)
            {
                thanked = true;
                if (StationStoryFlow.Active) StationStoryFlow.Active.Thank(this);
            }
        }

        // Every module is fastened tight where it sits, the way a finished repair leaves it.
        private void Prepare()
        {
            Camera view = Camera.main;
            // Without a main camera, the bolts are placed as if seen from 3 m in front of the
            // robot.
            Vector3 viewer = view ? view.transform.position : robot.transform.position + robot.transform.forward * 3f;
            RepairPartDefinition[] parts = robot.Definition.parts;
            foreach (RepairRobotTarget.Slot slot in RepairRobotTarget.FindSlots(robot.transform, parts))
            {
                GameObject visual = slot.visual;
                // Hidden slots get no bolts or module, so they do not count toward completion.
                if (!visual.activeSelf) continue;
                List<RepairBolt> bolts = RepairBolt.Spawn(robot, visual, viewer, RepairBolt.KindFor(visual));
                foreach (RepairBolt bolt in bolts) bolt.BeginDismantling();
                RepairPartMount mount = visual.GetComponent<RepairPartMount>();
                // An existing mount is reused so a slot never gets a second one.
                if (!mount) mount = visual.AddComponent<RepairPartMount>();
                mount.BeginSecured(robot, bolts, RepairPartMount.GeometryBounds(visual.transform));
                AurinkoModule module = visual.AddComponent<AurinkoModule>();
                // slot.part indexes the definition's parts, so it must be in range for parts.
                module.Configure(bolts, parts[slot.part].prefab);
                modules.Add(module);
            }
            prepared = true;
        }

        /// <summary>The crane has taken the robot away.</summary>
        public void Collected()
        {
            if (StationStoryFlow.Active) StationStoryFlow.Active.Collected(this);
        }

        /// <summary>Removes every module at once; false until the robot has landed and been prepared.</summary>
        public bool DebugDismantleAll()
        {
            // Refused before preparation and once the crane is collecting the robot.
            if (!prepared || !robot || robot.IsBeingCollected) return false;
            foreach (AurinkoModule module in modules)
                if (module && !module.Removed) module.Remove(false);
            // Reports whether every module is now removed.
            return Complete;
        }
    }
}
