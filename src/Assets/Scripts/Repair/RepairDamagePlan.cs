/*
 * Clamps the range to the slot count, with a minimum of at least 1, and draws a count from it with
 * System.Random seeded by seed. It returns the first count entries of a partial Fisher–Yates
 * shuffle, so a given seed repeats its choice.
 */
using System;

namespace MoonThemedGame.Repair
{
    // Picks a seeded random set of distinct slot indices, between minimum and maximum of them.
    public static class RepairDamagePlan
    {
        public static int[] Select(int slotCount, int minimum, int maximum, int seed)
        {
            if (slotCount <= 0) return Array.Empty<int>();
            minimum = Math.Max(1, Math.Min(minimum, slotCount));
            maximum = Math.Max(minimum, Math.Min(maximum, slotCount));
            var random = new Random(seed);
            // The upper bound is exclusive; 3 slots with a range of 2 to 4 clamp to 2 to 3 and
            // give a count of 2 or 3.
            int count = random.Next(minimum, maximum + 1);
            var order = new int[slotCount];
            for (int i = 0; i < slotCount; i++) order[i] = i;
            for (int i = 0; i < count; i++)
            {
                int j = random.Next(i, slotCount);
                (order[i], order[j]) = (order[j], order[i]);
            }
            var chosen = new int[count];
            Array.Copy(order, chosen, count);
            return chosen;
        }
    }
}
