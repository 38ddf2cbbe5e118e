// Stand-in for the game's assembly: the unit data that the plug-in reads from the battlefield.
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    public class Unit : MonoBehaviour
    {
        public Team Team;
        public UnitData data;
        public UnitBlueprint unitBlueprint;
    }

    public class UnitData
    {
        public bool Dead;
    }

    public class UnitBlueprint
    {
        public UnitEntity Entity;
    }

    public class UnitEntity
    {
        public string Name;
    }
}
