using System;
using System.Text;
using System.Runtime.InteropServices;

namespace dao4syncgdoc
{
	/// <summary>
	/// Displays the standard windows common progress dialog as found in the Shell.  The
	/// dialog can be optionally animated with one of shell32.dll's built-in animations.
	/// </summary>
	public class WinProgressDialog : IDisposable
	{
		#region Public "non-interface" Members
		//	Start the dialog and drive it with the callback until Total is reached
		public void Start(ProgressOperationCallback callback)
		{
			// Flags are read only here, so they must be set before Start.
			m_ipDialog.StartProgressDialog(m_hwnd, null, (uint)m_flags, System.IntPtr.Zero);
			m_dlgClosed = false;
			// Resets the shell's timer so that the time estimate counts from this point.
			m_ipDialog.Timer(PDTIMER_RESET, null);

			// Polls with no wait, so the callback sets the pace. If Total is 0, or Complete
			// already equals it, the loop never runs.
			while (m_dwTotal > m_dwComplete)
			{
				if (OnBeforeProgressUpdate != null) OnBeforeProgressUpdate(this, EventArgs.Empty);

				// The callback's uint replaces Complete outright. It does not add to it, so with
				// Total64 progress cannot pass 4294967295.
				if (callback != null) m_dwComplete = callback();
				else m_dwComplete++;

				// Whichever Complete or Total setter ran last decides between the 32-bit and
				// 64-bit calls.
				if (m_useULong) m_ipDialog.SetProgress64(m_dwComplete, m_dwTotal);
				else m_ipDialog.SetProgress((uint)m_dwComplete, (uint)m_dwTotal);

				// Cancelling raises the event once and leaves the loop. The dialog is then closed
				// by the Stop call below.
				if (m_ipDialog.HasUserCancelled())
				{
					if (OnUserCancelled != null) OnUserCancelled(this, EventArgs.Empty);
					break;
				}
			}
			Stop();
		}

		//	End Dialog - Stop method is the same as calling the interface's 
		//	end dialog member.
		public void Stop()
		{
			// m_dlgClosed starts true, so calling Stop before Start, or calling it twice, does
			// nothing.
			if (m_dlgClosed) return;
			m_ipDialog.StopProgressDialog();
			m_dlgClosed = true;
		}

		//	Explicit destructor.  Will close dialog
		public void Dispose()
		{
			if (m_disposed) return;
			if (!m_dlgClosed) Stop();
			if (m_hinstance != System.IntPtr.Zero) FreeLibrary(m_hinstance);
			m_ipDialog = null;
			m_disposed = true;
		}

		//	Standard destructor.. will close dialog (is impliclit destructor enough?)
		~WinProgressDialog()
		{
			if (!m_disposed)
				Dispose();
		}

		//	Pass in a window handle to make the progress dialog modal 
		//	relative to that window
		public WinProgressDialog(System.IntPtr hWnd)
		{
			m_hwnd = hWnd;
			// Creates the shell's progress dialog COM object and uses it only through
			// IProgressDialog.
			m_ipDialog = (IProgressDialog)new ProgressDialog();
		}

		#region Properties
		public IPD_Animations Animation
		{
			get { return m_animation; }
			// The new value is stored before shell32 is mapped. If the mapping throws, setting the
			// same value again returns early.
			set
			{
				//	If we are already at the animation state we need, just quit
				if (m_animation == value) return;

				//	Store animation state
				m_animation = value;
				if (m_animation != IPD_Animations.NoAnimation)
				{
					//	Load up only the resources in shell32.dll if we have
					//	not already done so
					if (m_hinstance == System.IntPtr.Zero)
					{
						// Maps shell32.dll only as a data file, without resolving its imports, so
						// that its AVI resources can be read. The handle is kept for every later
						// animation change.
						m_hinstance = LoadLibraryEx(
							"shell32.dll\0", 
							System.IntPtr.Zero, 
							LoadLibraryExFlags.DontResolveDllReferences 
							| LoadLibraryExFlags.LoadLibraryAsDatafile);
					}

					//	Throw an exception if the library was not mapped correctly
					if (m_hinstance == System.IntPtr.Zero)
						throw new System.Exception("Failed to map shell32.dll resource");

					//	Set the animation in the actual dialog object
					m_ipDialog.SetAnimation(m_hinstance, (ushort)m_animation);
				}
				else
				{
					//	No animation so set the animation to null (0)
					m_ipDialog.SetAnimation(System.IntPtr.Zero, 0);
				}
			}
		}

		//	String to be returned when user cancels progress dialog
		public string CancelMessage
		{
			get { return m_cancelMsg; }
			set
			{
				if (m_cancelMsg == value) return;

				//	Store in local member
				m_cancelMsg = value;

				//	Null terminate
				if (!m_cancelMsg.EndsWith("\0")) m_cancelMsg = m_cancelMsg + '\0';

				//	Set in actual dialog
				m_ipDialog.SetCancelMsg(m_cancelMsg, null);
			}
		}

		//	How complete is the process Max UInt32
		public uint Complete
		{
			get { return (uint)m_dwComplete; }
			set 
			{
				m_dwComplete = value;
				// Also switches to 32-bit mode. Setting Complete after Total64 therefore sends
				// SetProgress a truncated total.
				m_useULong = false;
			}
		}

		//	How complete is the process UInt64
		public ulong Complete64
		{
			get { return m_dwComplete; }
			set 
			{
				m_dwComplete = value;
				m_useULong = true;
			}
		}

		//	Settable flags - set BEFORE starting the dialog.
		public IPD_Flags Flags
		{
			get { return m_flags;}
			set { m_flags = value;}
		}

		//	Title of Dialog
		public string Title
		{
			get { return m_title; }
			set
			{
				if (m_title == value) return;

				//	Store dialog title
				m_title = value;

				//	Add null character if it does not exist
				if (!m_title.EndsWith("\0")) m_title = m_title + '\0';

				//	Set dialog title
				m_ipDialog.SetTitle(m_title);
			}
		}

		//	Total number of bytes, operations, etc. 
		//	NOTE!! - DIALOG WILL NOT FULLY COMPLETE UNTIL THIS VALUE IS REACHED. YOU ARE REQUIRED TO
		//	KEEP TRACK OF THIS YOURSELF!!
		
		public uint Total
		{
			// Truncates a value set through Total64.
			get { return (uint)m_dwTotal; }
			set
			{
				m_dwTotal = value;
				m_useULong = false;
			}
		}

		//	64bit version of Total
		public ulong Total64
		{
			get { return m_dwTotal; }
			set
			{
				m_dwTotal = value;
				m_useULong = true;
			}
		}

		#endregion Properties
		
		#region SetLine

		//	Set any of the three lines of text in the dialog.  If compactPath is true
		//	it will compact the text line as if it were a path so that it will be condensed
		//	to within 45 chars.
		public void SetLine(WinProgressDialog.IPD_Lines line, string text, bool compactPath)
		{
			// cchMax counts the terminating null, so the compacted text holds at most 44
			// characters.
			if (compactPath)
			{
				StringBuilder sb = new StringBuilder(MAX_CAPACITY);
				PathCompactPathEx(sb, text, MAX_CAPACITY, 0);
				text = sb.ToString();
				sb = null;
			}
			// A null text throws here, even when compactPath is false.
			if (!text.EndsWith("\0")) text = text + '\0';
			m_ipDialog.SetLine((byte)line, text, true, System.IntPtr.Zero);
		}

		#endregion SetLine

		//	Event handler delegates for
		//		User Cancelled the dialog
		//		Work on the dialog is about to start
		public delegate void UserCancelledHandler(object sender, EventArgs e);
		public delegate void BeforeProgressUpdateHandler(Object sender,EventArgs e);

		//	Cancelled Event
		public event UserCancelledHandler OnUserCancelled;

		//	Before updates occur event
		public event BeforeProgressUpdateHandler OnBeforeProgressUpdate;

		//	Once function web here.. here is where we will execute every second our
		//	operation that needs to be tracked.. must always return current byte mark
		//	ex. if Total = 100 and we are in the middle of a copy we would incrementally
		//	return 1, 2, 3, 4, 5, 6, 7, ... 100.. when we reach 100 the dialog will stop
		//	itself.  True time estimates can be calculate as long as the return is how far
		//	we have progressed through Total
		public delegate uint ProgressOperationCallback();

		//	The dialog object implements IProgressDialog, this is set as
		//	a member on construction
		private IProgressDialog m_ipDialog = null;
		#endregion Public "non-interface" Members
		
		#region Private Members
		//	State storage
		private WinProgressDialog.IPD_Flags m_flags = IPD_Flags.Normal;
		private WinProgressDialog.IPD_Animations m_animation = IPD_Animations.NoAnimation;
		private System.IntPtr m_hwnd = System.IntPtr.Zero;
		private System.IntPtr m_hinstance = System.IntPtr.Zero;
		private string m_title = String.Empty;
		private string m_cancelMsg = String.Empty;
		private UInt64 m_dwComplete = 0;
		private UInt64 m_dwTotal = 0;
		private bool m_useULong = false;
		private bool m_dlgClosed = true;
		private bool m_disposed = false;
		/// <summary>
		/// The shell's PDTIMER_RESET value for IProgressDialog.Timer.
		/// </summary>
		private const uint PDTIMER_RESET = 1;
		/// <summary>
		/// Used both as the buffer capacity and as cchMax, so the two must stay equal.
		/// </summary>
		private const int MAX_CAPACITY = 45;

		//	Import the functions needed to 
		//	1) compact the path
		[DllImport("shlwapi.dll",CharSet=CharSet.Auto)]
		private static extern int PathCompactPathEx(  
			[Out] System.Text.StringBuilder pszOut,
			string szPath,
			int cchMax, 
			int dwFlags);

		//	2) Map DLL so we can attach animations
		[DllImport("kernel32",CharSet=CharSet.Auto, SetLastError=true)]
		private static extern System.IntPtr LoadLibraryEx(
			[MarshalAs (UnmanagedType.LPTStr)] string lpFileName,  
			System.IntPtr hFile,         
			LoadLibraryExFlags dwFlags );

		//	   and release it again
		[DllImport("kernel32", SetLastError=true)]
		private static extern bool FreeLibrary(System.IntPtr hModule);

		//	3) Bring a window to the foreground
		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(System.IntPtr hWnd);
		#endregion Private Members

		//	Progress dialog dialog type flags
		[Flags()]
		public enum IPD_Flags : uint
		{
			/// <summary>
			/// Passed to StartProgressDialog as a raw uint, so the values must match the shell's
			/// PROGDLG_ flags.
			/// </summary>
			Normal = 0x00000000,
			Modal = 0x00000001,
			AutoTime = 0x00000002,
			NoTime = 0x00000004,
			NoMinimize = 0x00000008,
			NoProgressBar = 0x00000010,
			//It seems that the above flag is obsoleted in xp
			Marquee = 0x00000020
		}

		//	If the dialog has an animation playing, this what is plays, it is mapped from shell32.dll
		//	and is implemented as an embedded avi as a resource
		public enum IPD_Animations : ushort
		{
			/// <summary>
			/// Resource IDs of AVI animations inside shell32.dll, passed to SetAnimation as they
			/// stand.
			/// </summary>
			FileMove =  160,
			FileCopy  = 161,
			FlyingPapers = 165,
			SearchGlobe = 166,
			PermanentDelete = 164,
			FromRecycleBinDelete = 163,
			ToRecycleBinDelete = 162,
			SearchComputer = 152,
			SearchDocument = 151,
			SearchFlashlight = 150,
			Custom = 0,//This one is not correct.But for the future
			/// <summary>
			/// 0xFFFF marks no animation. It is never passed to the shell; the setter sends 0
			/// instead.
			/// </summary>
			NoAnimation = unchecked((ushort)~0)
		}

		#region Private Flags / Structures

		//	Load Library Flags
		[Flags()]
		private enum LoadLibraryExFlags : uint
		{
			/// <summary>
			/// Passed to LoadLibraryEx as a raw uint, so the values must match the Win32 flags.
			/// </summary>
			DontResolveDllReferences = 0x00000001,
			LoadLibraryAsDatafile = 0x00000002,
			LoadWithAlteredSearchPath = 0x00000008,
			LoadIgnoreCodeAuthzLevel = 0x00000010
		}

		//	Which line
		public enum IPD_Lines : byte
		{
			/// <summary>
			/// Passed to SetLine as the line number, from 1 to 3.
			/// </summary>
			LineOne = 1,
			LineTwo = 2,
			LineThree = 3
		}

		#endregion Private Flags / Structures
	}
}
