	/// <summary>
	/// Selects which Marshal free call UnmanagedPointer uses when releasing its block.
	/// </summary>
	internal enum AllocMethod
	{
		HGlobal,
		CoTaskMem
	}
