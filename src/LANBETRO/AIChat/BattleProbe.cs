/*
 * Builds the plain-text battle summary that ChatService appends to each question. AliveUnits scans
 * every Unit object in the scene and drops those marked dead, UnitName picks a readable label for
 * each, and Collect tallies labels per team into a fixed block with framing lines and hints for
 * the model. Lookups into game objects are wrapped, so a failure yields a partial list or a "?"
 * label instead of an exception.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Landfall.TABS;

namespace LANBETRO.AIChat
{
    public static class BattleProbe
    {
        public static string Collect()
        {
            StringBuilder sb = new StringBuilder();
            List<Unit> units = AliveUnits();

            // Any unit whose team is not red is counted in the blue tally.
            Dictionary<string, int> redTypes = new Dictionary<string, int>();
            Dictionary<string, int> blueTypes = new Dictionary<string, int>();
            int redCount = 0;
            int blueCount = 0;

            for (int i = 0; i < units.Count; i++)
            {
                Unit u = units[i];
                string name = UnitName(u);
                if (u.Team == Team.Red)
                {
                    Inc(redTypes, name);
                    redCount++;
                }
                else
                {
                    Inc(blueTypes, name);
                    blueCount++;
                }
            }

            // For example, two red units of one type and three blue units of another give "[RED
            // side] 2 units" with one line "name x2", and the total line reads 5.
            sb.Append("=== BATTLE CONTEXT ===\n");
            sb.Append("Game: Totally Accurate Battle Simulator (TABS)\n");
            sb.Append("Total living units on field: ");
            sb.Append(units.Count);
            sb.Append("\n\n");

            sb.Append("[RED side] ");
            sb.Append(redCount);
            sb.Append(" units\n");
            AppendSide(sb, redTypes);
            sb.Append("\n");

            sb.Append("[BLUE side] ");
            sb.Append(blueCount);
            sb.Append(" units\n");
            AppendSide(sb, blueTypes);
            sb.Append("\n");

            // These closing lines are instructions for the model. The screenshot they mention is
            // attached only when the window's screenshot toggle is on.
            sb.Append("Note: in TABS the player usually deploys one side and the enemy is the other.\n");
            sb.Append("If unit counts are very lopsided, the smaller side is likely the player's.\n");
            sb.Append("Use the attached screenshot to judge positions (left / center / right, front / back).\n");
            sb.Append("=== END CONTEXT ===");
            return sb.ToString();
        }

        public static List<Unit> AliveUnits()
        {
            List<Unit> list = new List<Unit>();
            try
            {
                // A unit is kept when its data is missing or not dead. If an exception occurs
                // partway, the units collected so far are returned.
                Unit[] all = Object.FindObjectsOfType<Unit>();
                for (int i = 0; i < all.Length; i++)
                {
                    Unit u = all[i];
                    if (u == null) continue;
                    if (u.data != null && u.data.Dead) continue;
                    list.Add(u);
                }
            }
            catch
            {
                // fall back to whatever we have so far
            }
            return list;
        }

        /// <summary>
        /// Entity.Name is the most human readable name. Fall back to the
        /// GameObject name.
        /// </summary>
        public static string UnitName(Unit u)
        {
            try
            {
                if (u.unitBlueprint != null && u.unitBlueprint.Entity != null)
                {
                    string n = u.unitBlueprint.Entity.Name;
                    if (!string.IsNullOrEmpty(n)) return n;
                }
            }
            catch
            {
                // ignore and try the gameobject name
            }
            try
            {
                return u.gameObject.name;
            }
            catch
            {
                // ignore
            }
            // Used when neither name can be read. Inc also maps empty names to "?", so such units
            // share one tally line.
            return "?";
        }

        private static void Inc(Dictionary<string, int> map, string key)
        {
            if (string.IsNullOrEmpty(key)) key = "?";
            int v;
            if (map.TryGetValue(key, out v))
            {
                map[key] = v + 1;
            }
            else
            {
                map[key] = 1;
            }
        }

        /// <summary>
        /// Lines follow the dictionary's enumeration order and are not sorted; a side with no units
        /// prints "(empty)".
        /// </summary>
        private static void AppendSide(StringBuilder sb, Dictionary<string, int> map)
        {
            if (map.Count == 0)
            {
                sb.Append("  (empty)\n");
                return;
            }
            foreach (KeyValuePair<string, int> kv in map)
            {
                sb.Append("  - ");
                sb.Append(kv.Key);
                sb.Append(" x");
                sb.Append(kv.Value);
                sb.Append("\n");
            }
        }
    }
}
