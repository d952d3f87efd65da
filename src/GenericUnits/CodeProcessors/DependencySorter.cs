/*
 * Orders units so that each comes after the listed units it depends on, by repeatedly taking the
 * first remaining unit that needs none of the others.
 */
using System.Collections.Generic;

namespace GenericUnits.CodeProcessors
{
    public static class DependencySorter
    {
        public static List<Unit> Sort(List<Unit> units)
        {
            List<Unit> sorted = new List<Unit>();
            List<Unit> remaining = new List<Unit>(units);
            while (remaining.Count > 0)
            {
                Unit ready = null;
                foreach (Unit unit in remaining)
                {
                    if (!DependsOnAny(unit, remaining))
                    {
                        ready = unit;
                        break;
                    }
                }
                // When no unit is free, the rest form a cycle or wait on one. They are appended in
                // their current order, so every unit is returned exactly once.
                if (ready == null)
                {
                    sorted.AddRange(remaining);
                    break;
                }
                sorted.Add(ready);
                remaining.Remove(ready);
            }
            return sorted;
        }

        private static bool DependsOnAny(Unit unit, List<Unit> others)
        {
            foreach (Unit other in others)
            {
                // A unit naming itself is ignored, and names with no unit in the list never hold
                // it back. Dependencies must not be null.
                if (other != unit && unit.Dependencies.Contains(other.Name))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
