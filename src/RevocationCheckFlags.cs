	/// <summary>
	/// Revocation setting for WINTRUST_DATA; the file check uses None.
	/// </summary>
	internal enum RevocationCheckFlags
	{
		None,
		WholeChain
	}
