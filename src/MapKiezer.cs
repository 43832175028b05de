using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SpraakNaarTekst {

	// De standaard mapkiezer van Windows (IFileDialog met FOS_PICKFOLDERS, gedwongen op het bestandssysteem), met
	// FolderBrowserDialog als terugval als die kiezer niet werkt.
	internal static partial class MapKiezer {
		// Shell-item voor een pad, om de kiezer in een startmap te openen.
		[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
		private static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

		private static IShellItem ItemFromPath(string path) {
			// The IID comes from the Guid attribute on IShellItem.
			Guid iid = typeof(IShellItem).GUID;
			IShellItem item;
			SHCreateItemFromParsingName(path, IntPtr.Zero, ref iid, out item);
			return item;
		}

		private const uint PickFolders = 32;
		private const uint ForceFileSystem = 64;
		private const uint PathMustExist = 2048;
		private const uint FileSystemPath = 0x80058000;	// SIGDN_FILESYSPATH

		// De kiezer zelf, modaal op het venster owner (of zonder eigenaar bij 0).
		private static string Pick(IntPtr owner, string title, string okLabel, string start) {
			// The finally releases the dialog even when Show or GetResult throws.
			IFileOpenDialog d = (IFileOpenDialog)new FileOpenDialogRCW();
			try {
				uint opties;
				d.GetOptions(out opties);
				// ORed into the current options so the dialog's defaults stay set.
				d.SetOptions(opties | PickFolders | ForceFileSystem | PathMustExist);
				if (!string.IsNullOrEmpty(title)) d.SetTitle(title);
				if (!string.IsNullOrEmpty(okLabel)) d.SetOkButtonLabel(okLabel);
				if (!string.IsNullOrEmpty(start)) {
					try { d.SetFolder(ItemFromPath(start)); } catch {
						/* geen geldige map: dan gewoon de laatst gebruikte map */
					}
				}
				if (d.Show(owner) != 0) return ""; // annuleren
				IShellItem item;
				d.GetResult(out item);
				string pad;
				item.GetDisplayName(FileSystemPath, out pad);
				// A null display name is treated like cancelling.
				return pad ?? "";
			}
			finally { Marshal.ReleaseComObject(d); }
		}

		// Laat een map kiezen; geeft de gekozen map terug, of null bij ‘Annuleren’.
		public static string Kies(IWin32Window eigenaar, string start) {
			try {
				// Only an existing folder is passed as start; otherwise "" skips SetFolder and the
				// dialog opens in its last-used folder.
				string pad = Pick(eigenaar == null ? IntPtr.Zero : eigenaar.Handle, Teksten.T("DlgChooseFolder"), Teksten.Kaal(Teksten.T("BtnChooseFolder")), System.IO.Directory.Exists(start ?? "") ? start : "");
				// An empty path, from cancelling or from no display name, becomes null, so callers
				// see both as 'Annuleren'.
				return pad.Length > 0 ? pad : null;
			}
			catch (Exception fout) {
				// Any exception from Pick ends up here, including one thrown after the user has
				// already picked, so the fallback dialog can appear as a second dialog.
				Logboek.Fout("Map kiezen", fout);	// terugvallen op FolderBrowserDialog
			}
			using (FolderBrowserDialog d = new FolderBrowserDialog { Description = Teksten.T("DlgChooseFolder"), ShowNewFolderButton = true }) {
				if (System.IO.Directory.Exists(start ?? "")) d.SelectedPath = start;
				return d.ShowDialog(eigenaar) == DialogResult.OK ? d.SelectedPath : null;
			}
		}

		// ---- COM-interface IFileDialog (de mapkiezer-variant) ------------------------------------------------------
		// De volgorde van de leden moet met de COM-interface overeenkomen, dus ook de ongebruikte leden staan erin.

		[ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IFileOpenDialog {
			/// <summary>
			/// Kept as a raw HRESULT so that cancelling returns non-zero instead of throwing, which
			/// would land in Kies's catch and open the fallback dialog.
			/// </summary>
			[PreserveSig]
			int Show(IntPtr parent);
			void SetFileTypes(uint count, IntPtr specs);
			void SetFileTypeIndex(uint index);
			void GetFileTypeIndex(out uint index);
			void Advise(IntPtr sink, out uint cookie);
			void Unadvise(uint cookie);
			void SetOptions(uint fos);
			void GetOptions(out uint fos);
			void SetDefaultFolder(IShellItem item);
			void SetFolder(IShellItem item);
			void GetFolder(out IShellItem item);
			void GetCurrentSelection(out IShellItem item);
			void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
			void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
			void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
			void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
			void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
			void GetResult(out IShellItem item);
			void AddPlace(IShellItem item, int where);
			void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string ext);
			void Close(int hr);
			void SetClientGuid(ref Guid guid);
			void ClearClientData();
			void SetFilter(IntPtr filter);
			void GetResults(out IntPtr items);
			void GetSelectedItems(out IntPtr items);
		}

		/// <summary>
		/// Members are in the same vtable order, but only GetDisplayName is called.
		/// </summary>
		[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
		private interface IShellItem {
			void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
			void GetParent(out IShellItem parent);
			void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
			void GetAttributes(uint mask, out uint attributes);
			void Compare(IShellItem other, uint hint, out int order);
		}
	}
}
