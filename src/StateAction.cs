	/// <summary>
	/// State handling for WinVerifyTrust; the file check uses Ignore, value 0.
	/// </summary>
	internal enum StateAction
	{
		Ignore,
		Verify,
		Close,
		AutoCache,
		AutoCacheFlush
	}
