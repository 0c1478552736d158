namespace Oblera.Max.BridgeUI
{
#pragma warning disable CA1008 // Enums should have zero value
	/// <summary>
	/// The order here does not set the order passed to LoadOblera, because GetGrouping fixes it.
	/// </summary>
	public enum GroupingType
	{
		// Shared
		Discipline = 0,	// Document
		BimDocument,	// Document
		Workset,		// Element

		// Revit Only
		Category,
		Family,
		Type,

		// Dynamo Only
		Element,		// Node	
		Material,		// Node
	}
#pragma warning restore CA1008 // Enums should have zero value
}
