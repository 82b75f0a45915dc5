	/// <summary>
	/// Caller context for WINTRUST_DATA; the file check uses Execute, value 0.
	/// </summary>
	internal enum UIContext
	{
		Execute,
		Install
	}
