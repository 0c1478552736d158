namespace Oblera.Max.BridgeUI
{
	/// <summary>
	/// The declaration order is the order modifiers are passed to LoadOblera, because
	/// GetOrderedModifiers sorts by value.
	/// </summary>
	public enum ModifierType
	{
		VertexWeld,	
		Smooth,
		EditMesh,
		EditPoly,
	}
}
