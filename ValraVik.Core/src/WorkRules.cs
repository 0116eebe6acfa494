using System;
using System.Linq;

namespace ValraVik.Core
{
    public sealed class WorkRules
    {
        public WorkGroup[] Order = new[] { WorkGroup.Harvest, WorkGroup.Kitchen,
            WorkGroup.Animals, WorkGroup.Haul, WorkGroup.Build, WorkGroup.Water,
            WorkGroup.Forestry, WorkGroup.Plant, WorkGroup.Weed };
        /// <summary>
        /// Order must be a permutation of every WorkGroup value: one entry per defined value, no
        /// repeats. Adding a WorkGroup member without listing it here makes validation fail.
        /// </summary>
        internal void Validate() => FarmRules.Require(Order != null && Order.Length == Enum.GetValues(typeof(WorkGroup)).Length && Order.Distinct().Count() == Order.Length && Order.All(g => Enum.IsDefined(typeof(WorkGroup), g)), "Invalid work order.");
    }

    public readonly struct WorkCandidate
    {
        public readonly int CellIndex; public readonly TaskType Type; public readonly string CropId;
        public WorkCandidate(int cellIndex, TaskType type, string cropId) => (CellIndex, Type, CropId) = (cellIndex, type, cropId);
    }

    public static class WorkLists
    {
        /// <summary>
        /// Task types not listed fall through to Plant. No task type maps to Animals here.
        /// </summary>
        public static WorkGroup Group(TaskType type) => type switch
        {
            TaskType.Harvest => WorkGroup.Harvest,
            TaskType.RunStation => WorkGroup.Kitchen,
            TaskType.CollectLog or TaskType.SupplyCompost or TaskType.CollectCompost
                or TaskType.CollectHoney or TaskType.CollectStation => WorkGroup.Haul,
            TaskType.DeliverBuilding or TaskType.Build or TaskType.Paint
                or TaskType.Bridge => WorkGroup.Build,
            TaskType.Water => WorkGroup.Water,
            TaskType.Fertilise => WorkGroup.Plant,
            TaskType.Clear or TaskType.Weed or TaskType.Uproot
                or TaskType.Repair => WorkGroup.Weed,
            TaskType.Fell or TaskType.RemoveStump
                or TaskType.Quarry or TaskType.PlantTree => WorkGroup.Forestry,
            _ => WorkGroup.Plant,
        };

        /// <summary>
        /// Kitchen and Animals have no counterpart in the older categories.
        /// </summary>
        public static WorkCategory OldCategory(WorkGroup group) => group switch
        {
            WorkGroup.Harvest => WorkCategory.Harvest,
            WorkGroup.Haul => WorkCategory.Carry,
            WorkGroup.Build => WorkCategory.Build,
            WorkGroup.Water or WorkGroup.Plant => WorkCategory.Farmer,
            WorkGroup.Weed => WorkCategory.Weed,
            WorkGroup.Forestry => WorkCategory.Wood,
            _ => WorkCategory.None,   // Kitchen, Animals
        };

        /// <summary>
        /// These arrays are returned by reference and shared by all callers, so writing into a
        /// result changes it for every later call.
        /// </summary>
        private static readonly WorkGroup[] NoFocus = Array.Empty<WorkGroup>();
        private static readonly WorkGroup[] FocusWater = { WorkGroup.Water };
        private static readonly WorkGroup[] FocusHarvest = { WorkGroup.Harvest };
        /// <summary>
        /// Plant focus also takes weeding, forestry and hauling, not just planting.
        /// </summary>
        private static readonly WorkGroup[] FocusPlant = { WorkGroup.Plant, WorkGroup.Weed, WorkGroup.Forestry, WorkGroup.Haul };
        private static readonly WorkGroup[] FocusFarmerJob = { WorkGroup.Harvest, WorkGroup.Water, WorkGroup.Plant, WorkGroup.Weed };
        private static readonly WorkGroup[] FocusKitchen = { WorkGroup.Kitchen };
        private static readonly WorkGroup[] FocusAnimals = { WorkGroup.Animals };
        private static readonly WorkGroup[] FocusBuild = { WorkGroup.Build };
        private static readonly WorkGroup[] FocusHaul = { WorkGroup.Haul };
        private static readonly WorkGroup[] FocusForestry = { WorkGroup.Forestry };

        /// <summary>
        /// Only Water, Harvest and Plant focus override the job. Any other focus uses the job list,
        /// and an unlisted job yields an empty list.
        /// </summary>
        public static WorkGroup[] FocusGroups(HelperState cat) => cat.Focus switch
        {
            HelperFocus.Water => FocusWater,
            HelperFocus.Harvest => FocusHarvest,
            HelperFocus.Plant => FocusPlant,
            _ => cat.Brain.Job switch
            {
                CatJob.Farmer => FocusFarmerJob,
                CatJob.Cook => FocusKitchen,
                CatJob.Rancher => FocusAnimals,
                CatJob.Builder => FocusBuild,
                CatJob.Carrier => FocusHaul,
                CatJob.Woodcutter => FocusForestry,
                _ => NoFocus,
            },
        };
    }
}
