namespace ValraVik.Core {
public struct MediationOpportunity {
	/// <summary>
	/// mutable value type, so changing a copy leaves the original untouched.
	/// </summary>
	public int A, B; public double Time;
}
}
