/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust from Wintrust.dll with no UI
 * and no revocation checks. IsTrusted calls the private wrapper. The wrapper builds a
 * WINTRUST_FILE_INFO and wraps it in a WINTRUST_DATA. It copies the action GUID and the data
 * struct into HGlobal blocks owned by UnmanagedPointer and passes their addresses to the native
 * call.
 */
using System;
using System.Runtime.InteropServices;

	internal static class AuthenticodeTools
	{
		[DllImport("Wintrust.dll")]
		static extern uint WinVerifyTrust(
			IntPtr hWnd,
			IntPtr pgActionID,
			IntPtr pWinTrustData);
	
		/// <summary>
		/// Returns the raw WinVerifyTrust status; IsTrusted treats 0 as a verified signature and
		/// any other value as failure.
		/// </summary>
		static uint WinVerifyTrust(string fileName)
		{
			Guid guidAction = new Guid(0xaac56b, 0xcd44, 0x11d0, 0x8c, 0xc2, 0x0, 0xc0, 0x4f, 0xc2, 0x95, 0xee);

			uint res = 0;
		
			// fileInfo is built with Guid.Empty, so it allocates no subject GUID and its Dispose
			// frees nothing; the using blocks keep the other blocks alive until the native call
			// returns.
			using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
			using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
			using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
			{
				// The constructor copies fileInfo into a separate HGlobal block referenced by
				// pFile.
				WINTRUST_DATA data = new WINTRUST_DATA(fileInfo);

				IntPtr pGuid = (IntPtr)guidPtr;
				IntPtr pData = (IntPtr)wvtDataPtr;
				Marshal.StructureToPtr(guidAction, pGuid, true);
				Marshal.StructureToPtr(data, pData, true);			
				// A zero window handle is passed; UI is already suppressed through dwUIChoice set
				// to NoUI.
				res = WinVerifyTrust(IntPtr.Zero, pGuid, pData);
			}

			return res;	
		}

		public static bool IsTrusted(string fileName)
		{
            return (WinVerifyTrust(fileName) == 0);
		}
	}


	/// <summary>
	/// Mirrors the native file-info structure; cbStruct records its own marshalled size and
	/// pgKnownSubject optionally points to an HGlobal copy of a subject GUID.
	/// </summary>
	internal struct WINTRUST_FILE_INFO : IDisposable
	{
		public uint cbStruct;
		[MarshalAs(UnmanagedType.LPTStr)] public string pcwszFilePath;
		public IntPtr hFile;
		public IntPtr pgKnownSubject;		
		public WINTRUST_FILE_INFO(string fileName, Guid subject)
		{
			cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
			pcwszFilePath = fileName;

			if (subject != Guid.Empty)
			{
				pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
				Marshal.StructureToPtr(subject, pgKnownSubject, true);
			}
			else
			{
				pgKnownSubject = IntPtr.Zero;
			}
			hFile = IntPtr.Zero;
		}
		public void Dispose()
		{
			Dispose(true);
		}
		private void Dispose(bool disposing)
		{
			if (pgKnownSubject != IntPtr.Zero)
			{
				Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
				Marshal.FreeHGlobal(this.pgKnownSubject);
			}
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	internal struct WINTRUST_DATA
	{
		public uint cbStruct;
		public IntPtr pPolicyCallbackData;
		public IntPtr pSIPClientData;
		public UiChoice dwUIChoice;
		public RevocationCheckFlags fdwRevocationChecks;
		public UnionChoice dwUnionChoice;
		public IntPtr pFile;
		public StateAction dwStateAction;
		public IntPtr hWVTStateData;
		public IntPtr pwszURLReference;
		public TrustProviderFlags dwProvFlags;
		public UIContext dwUIContext;
		/// <summary>
		/// Fills every field so the struct describes one file check with no UI, no revocation
		/// checks, no state handle and no provider flags.
		/// </summary>
		public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
		{
			cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
			pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
			Marshal.StructureToPtr(fileInfo, pFile, false);
			dwUnionChoice = UnionChoice.File;
			pPolicyCallbackData = IntPtr.Zero;
			pSIPClientData = IntPtr.Zero;
			dwUIChoice = UiChoice.NoUI;
			fdwRevocationChecks = RevocationCheckFlags.None;
			dwStateAction = StateAction.Ignore;
			hWVTStateData = IntPtr.Zero;
			pwszURLReference = IntPtr.Zero;
			dwProvFlags = 0;
			dwUIContext = UIContext.Execute;
		}
	}

	/// <summary>
	/// Owns one unmanaged block and frees it with the Marshal call matching m_meth, either on
	/// Dispose or from the finalizer.
	/// </summary>
	internal sealed class UnmanagedPointer : IDisposable
	{
		private IntPtr m_ptr;
		private AllocMethod m_meth;
		//Constructor
		internal UnmanagedPointer(IntPtr ptr, AllocMethod method)
		{
			m_meth = method;
			m_ptr = ptr;
		}
		~UnmanagedPointer()
		{
			Dispose(false);
		}
		void Dispose(bool disposing)
		{
			if (m_ptr != IntPtr.Zero)
			{
				if (m_meth == AllocMethod.HGlobal)
				{
					Marshal.FreeHGlobal(m_ptr);
				}
				else if (m_meth == AllocMethod.CoTaskMem)
				{				
					Marshal.FreeCoTaskMem(m_ptr);
				}			
				// Zeroing the pointer makes repeated Dispose calls free the block only once.
				m_ptr = IntPtr.Zero;
			}
			if (disposing)
			{
				GC.SuppressFinalize(this);
			}
		}
		public void Dispose()
		{
			// dispose managed and unmanaged objects
			Dispose(true);
		}
		public static implicit operator IntPtr(UnmanagedPointer ptr)
		{
			return ptr.m_ptr;
		}
	}
