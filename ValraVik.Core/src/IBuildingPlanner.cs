namespace ValraVik.Core {
/// <summary>
/// single entry point; implementations act on the BuildingSystem passed in.
/// </summary>
public interface IBuildingPlanner {
	void Plan(BuildingSystem buildings);
}
}
