using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace CageSetup.WinUI.Core;

/// <summary>
///  Where MuMu Player stands on this machine.
/// </summary>
public sealed class EmulatorState
{
	public string MuMuDir { get; set; }
	public string ManagerPath { get; set; }

	/// <summary>
	///  The program itself.
	/// </summary>
	public bool Installed { get; set; }

	/// <summary>
	///  The engine folders MuMu ships with its installer.
	/// </summary>
	public bool EnginePresent { get; set; }
	public System.Collections.Generic.List<string> EngineFolders { get; } = [];

	/// <summary>
	///  Where the offline installer lives and where the installers are once the cage has them.
	/// </summary>
	public string OfflineInstallerPath { get; set; } = string.Empty;
	public string InstallerPath { get; set; } = string.Empty;
	public bool OfflineInstallerPresent { get; set; }
	public bool InstallerPresent { get; set; }

	public string Headline => Installed ? "MuMu Player installed" : "MuMu Player not installed";
}

/// <summary>
///  How we find MuMu Player, install it, and leave it working.
///
///  Every path is a function of the directory it was passed.
/// </summary>
public static class Emulator
{
	/// <summary>
	///  MuMu's installer, straight from MuMu's own API.
	/// </summary>
	public const string InstallerUrl = "https://api.mumuplayer.com/api/dl/win?channel=gw-overseas12";

	/// <summary>
	///  The silent run - installs the program and its engine, and starts nothing.
	/// </summary>
	public const string SilentArgs = "/S /fchannel=gw-overseas12 /auto_start=false";

	/// <summary>
	///  Roughly what the engine download unpacks to.
	/// </summary>
	public const double EngineBytes = 4.2e9;

	/// <summary>
	/// Program Files first, then the x86 folder only when it differs; on a 32-bit system both
	/// resolve to one folder, and that folder is yielded once.
	/// </summary>
	public static System.Collections.Generic.IEnumerable<string> ProgramRoots()
	{
		string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
		string programFilesX86 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86);

		if (!string.IsNullOrEmpty(programFiles)) yield return programFiles;
		if (!string.IsNullOrEmpty(programFilesX86) && !string.Equals(programFilesX86, programFiles, System.StringComparison.OrdinalIgnoreCase))
			yield return programFilesX86;
	}

	/// <summary>
	///  The MuMu directory the installer registered, or null where MuMu is not installed.
	/// </summary>
	public static string FindMuMuDir()
	{
		var candidates = new System.Collections.Generic.List<string>();

		// Both 64-bit and WOW6432Node views of the machine uninstall list are read, then the
		// per-user list, since the installer may register under any of them.
		string[][] roots =
		{
			new[] { "HKEY_LOCAL_MACHINE", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" },
			new[] { "HKEY_LOCAL_MACHINE", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" },
			new[] { "HKEY_CURRENT_USER", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" },
		};

		foreach (string[] root in roots)
		{
			RegistryKey hive = root[0] switch
			{
				"HKEY_LOCAL_MACHINE" => Microsoft.Win32.Registry.LocalMachine,
				"HKEY_CURRENT_USER" => Microsoft.Win32.Registry.CurrentUser,
				_ => null,
			};
			if (hive is null) continue;

			try
			{
				using RegistryKey uninstall = hive.OpenSubKey(root[1]);
				if (uninstall == null) continue;

				foreach (string subKey in uninstall.GetSubKeyNames())
				{
					try
					{
						using RegistryKey entry = uninstall.OpenSubKey(subKey);
						if (entry == null) continue;

						object name = entry.GetValue("DisplayName");
						object location = entry.GetValue("InstallLocation");
						// A match needs a DisplayName containing MuMu and a non-empty
						// InstallLocation; entries lacking either add nothing.
						if (name is string programName && programName.Contains("MuMu", System.StringComparison.OrdinalIgnoreCase))
						{
							if (location is string path && path.Length > 0) candidates.Add(path);
						}
					}
					catch { /* an unreadable entry is skipped, never the reason to give up */ }
				}
			}
			catch { /* the registry is a hint; the folder scan below still runs */ }
		}

		// The registry entry is a hint, not the truth. The usual install folder is
		// Netease\MuMuPlayer*, so look there too.
		foreach (string root in ProgramRoots())
		{
			string netease = System.IO.Path.Combine(root, "Netease");
			// The plain MuMuPlayer folder is added even when it does not exist; the manager check
			// below decides whether it counts.
			candidates.Add(System.IO.Path.Combine(netease, "MuMuPlayer"));
			try
			{
				if (System.IO.Directory.Exists(netease))
					foreach (string folder in System.IO.Directory.GetDirectories(netease, "MuMuPlayer*")) candidates.Add(folder);
			}
			catch { /* no listing, the registry path still counts */ }
		}

		// Registry candidates are tried before folder-scan ones, so a registered location wins
		// when both hold the manager.
		foreach (string candidate in candidates)
		{
			if (string.IsNullOrWhiteSpace(candidate)) continue;

			// InstallLocation values can carry spaces, quotes or a trailing backslash;
			// "C:\Netease\MuMuPlayer\" becomes "C:\Netease\MuMuPlayer".
			string dir = candidate.Trim().Trim('"').TrimEnd('\\');
			// A directory counts as the install only when nx_main\MuMuManager.exe exists in it; a
			// registry entry alone is never enough.
			if (System.IO.File.Exists(System.IO.Path.Combine(dir, "nx_main", "MuMuManager.exe")))
				return dir;
		}

		return null;
	}

	/// <summary>
	///  Whether engine folders are there, and the folders found.
	///  EnginePresent(muMuDir, foundFolders) fills foundFolders as it goes.
	/// </summary>
	public static bool EnginePresent(string muMuDir, System.Collections.Generic.List<string> foundFolders = null)
	{
		if (string.IsNullOrWhiteSpace(muMuDir)) return false;

		string deviceDir = System.IO.Path.Combine(muMuDir, "nx_device");
		if (!System.IO.Directory.Exists(deviceDir)) return false;

		bool present = false;
		try
		{
			foreach (string folder in System.IO.Directory.GetDirectories(deviceDir))
			{
				string name = System.IO.Path.GetFileName(folder);
				// Only version-shaped folder names such as "12.0" count as engines; "12", "12.0.1"
				// or "temp" are ignored.
				if (Regex.IsMatch(name, @"^\d+\.\d+$"))
				{
					present = true;
					// foundFolders keeps names appended across calls, so a list passed twice holds
					// duplicates.
					foundFolders?.Add(name);
				}
			}
		}
		catch (System.Exception exception)
		{
			// An unreadable engine directory is logged and counts as the engine absent.
			AgentLog.Write(DeviceLogRoot(muMuDir), "Emulator: the engine folders could not be read - " + Failure.Describe(exception));
			return false;
		}

		return present;
	}

	/// <summary>
	///  The root engine-resolution faults log under - the full MuMu path, else the temp folder.
	/// </summary>
	private static string DeviceLogRoot(string muMuDir)
	{
		try
		{
			// GetFullPath throws on an invalid path, which is why the temp folder is the fallback.
			return System.IO.Path.GetFullPath(muMuDir);
		}
		catch (System.Exception exception)
		{
			AgentLog.Write(System.IO.Path.GetTempPath(), "Emulator: the engine log root fell back to temp - " + Failure.Describe(exception));
			return System.IO.Path.GetTempPath();
		}
	}

	/// <summary>
	///  Whether the file carries an intact Authenticode signature naming this publisher, checked on
	///  the file's contents and the certificate rather than on the file name.
	/// </summary>
	public static bool IsSignedBy(string path, string publisher)
	{
		try
		{
			// Reading the certificate alone does not check the signature, so a file changed after
			// signing is refused here first.
			if (!SignatureIntact(path)) return false;
			using X509Certificate x509 = X509Certificate.CreateFromSignedFile(path);
			using var certificate = new X509Certificate2(x509);
			// The subject is matched by substring, so any subject containing the publisher text
			// passes this step.
			if (!certificate.Subject.Contains(publisher, System.StringComparison.OrdinalIgnoreCase)) return false;

			// The signature must also chain to a certificate the machine trusts; revocation is not
			// checked.
			using var chain = new X509Chain();
			// With no revocation check the chain builds offline, and a revoked certificate is not
			// rejected.
			chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
			return chain.Build(certificate);
		}
		catch
		{
			return false;
		}
	}

	/// <summary>
	///  Whether WinVerifyTrust finds the file's embedded signature valid, so its signed hash still
	///  matches the contents; no prompt is shown and, as in IsSignedBy, revocation is not checked.
	/// </summary>
	private static bool SignatureIntact(string path)
	{
		var file = new WinTrustFileInfo { Size = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
		System.IntPtr fileInfo = Marshal.AllocHGlobal(file.Size);
		try
		{
			Marshal.StructureToPtr(file, fileInfo, false);
			// WTD_UI_NONE, WTD_CHOICE_FILE and WTD_REVOCATION_CHECK_NONE.
			var data = new WinTrustData { Size = Marshal.SizeOf<WinTrustData>(), UiChoice = 2, UnionChoice = 1, File = fileInfo, ProvFlags = 0x10 };
			var verifyV2 = new System.Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
			return WinVerifyTrust(System.IntPtr.Zero, ref verifyV2, ref data) == 0;
		}
		finally
		{
			Marshal.DestroyStructure<WinTrustFileInfo>(fileInfo);
			Marshal.FreeHGlobal(fileInfo);
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct WinTrustFileInfo
	{
		public int Size;
		[MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
		public System.IntPtr File;
		public System.IntPtr KnownSubject;
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct WinTrustData
	{
		public int Size;
		public System.IntPtr PolicyCallbackData, SipClientData;
		public int UiChoice, RevocationChecks, UnionChoice;
		public System.IntPtr File;
		public int StateAction;
		public System.IntPtr StateData, UrlReference;
		public int ProvFlags, UiContext;
		public System.IntPtr SignatureSettings;
	}

	[DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
	private static extern int WinVerifyTrust(System.IntPtr window, ref System.Guid action, ref WinTrustData data);

	/// <summary>
	///  Whether a MuMu install or offline step is still running. Detection cannot carry on from
	///  under it, and a second one must not race it.
	/// </summary>
	public static bool InstallerRunning()
	{
		// A MuMu process whose name contains "installer" or "offline-setup" counts, so the
		// system's own TrustedInstaller does not; access failures on one process skip only that
		// process.
		foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
		{
			try
			{
				string name = process.ProcessName;
				if (name.StartsWith("MuMu", System.StringComparison.OrdinalIgnoreCase)
					&& (name.Contains("installer", System.StringComparison.OrdinalIgnoreCase)
					|| name.Contains("offline-setup", System.StringComparison.OrdinalIgnoreCase)))
				{
					return true;
				}
			}
			catch { /* one process down is not the answer */ }
			finally { process.Dispose(); }
		}

		return false;
	}

	/// <summary>
	///  MuMu's install media, where setup puts it once it has fetched it. One source for
	///  both the download and the success check, so the two never disagree about the file name.
	/// </summary>
	public static string ToolsMumuDir(string baseDir)
		=> System.IO.Path.Combine(baseDir, "tools", "mumu");

	public static string InstallerPath(string baseDir)
		=> System.IO.Path.Combine(ToolsMumuDir(baseDir), "MuMu-installer.exe");

	public static string OfflineInstallerPath(string baseDir)
		=> System.IO.Path.Combine(ToolsMumuDir(baseDir), "offline", "MuMuNG-offline-setup.exe");

	/// <summary>
	///  What a MuMu install already on the machine takes, measured on disk, not guessed. Without
	///  a MuMu directory the Netease folder under Program Files is measured; 0 where neither exists.
	/// </summary>
	public static long MeasuredInstallBytes(string muMuDir)
	{
		// A missing or blank MuMu directory falls back to Program Files\Netease, which may also
		// hold other Netease programs.
		string dir = !string.IsNullOrWhiteSpace(muMuDir) && System.IO.Directory.Exists(muMuDir)
			? muMuDir
			: System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles), "Netease");

		long bytes = 0;
		if (!System.IO.Directory.Exists(dir)) return 0;

		try
		{
			// Any listing failure stops the walk and returns what was summed so far, so the total
			// can be low, never high.
			foreach (string file in System.IO.Directory.EnumerateFiles(dir, "*", System.IO.SearchOption.AllDirectories))
			{
				try
				{
					var info = new System.IO.FileInfo(file);
					if (info.Length > 0) bytes += info.Length;
				}
				catch { /* a file in use is not fatal */ }
			}
		}
		catch { /* partial total is fine */ }

		return bytes;
	}

	public static EmulatorState Detect(string baseDir)
	{
		var state = new EmulatorState
		{
			InstallerPath = InstallerPath(baseDir),
			OfflineInstallerPath = OfflineInstallerPath(baseDir),
		};
		state.InstallerPresent = System.IO.File.Exists(state.InstallerPath);
		state.OfflineInstallerPresent = System.IO.File.Exists(state.OfflineInstallerPath);

		state.MuMuDir = FindMuMuDir();
		// ManagerPath stays null when no install is found; EnginePresent then returns false for
		// the null directory.
		if (state.MuMuDir != null)
		{
			state.Installed = true;
			state.ManagerPath = System.IO.Path.Combine(state.MuMuDir, "nx_main", "MuMuManager.exe");
		}
		// EngineFolders is filled in place through the shared list, so Detect must use a fresh
		// state each time.
		state.EnginePresent = EnginePresent(state.MuMuDir, state.EngineFolders);

		return state;
	}

}
