/*
 * Holds per-machine application state: login and service flags, kiosk mode, window-binding values,
 * the calibration, the selected test and the UI language, all exposed for binding. Turning kiosk
 * mode on or off hides or shows the taskbar window through Win32 calls and rewrites the three
 * window-binding properties that a view binds to. The selected test is kept only as a Guid and is
 * looked up in Settings.Instance.VacuumTests on every read, so it resolves only once that list is
 * filled. Restoring from a stream goes through the KioskMode, SelectedTest and SelectedLanguage
 * setters, so loading also changes the window, switches the culture and sends a language message.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using GalaSoft.MvvmLight;
using System.Runtime.Serialization;
using Model.Test;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using System.Runtime.InteropServices;
using GalaSoft.MvvmLight.Messaging;
using System.IO;
using System.Windows;
using LogHandler;
using System.Threading;
using System.Globalization;
using Microsoft.Win32;

namespace Model.Local
{
	[Serializable]
	public class LocalSettings : ObservableObject, ISerializable
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		static extern bool SetDllDirectory(string lpPathName);

		/// <summary>
		/// FindWindow returns the window handle as an int, and ShowWindow takes that handle plus
		/// one of the show commands below.
		/// </summary>
		[DllImport("user32.dll")]
		static extern int FindWindow(string className, string windowText);
		[DllImport("user32.dll")]
		static extern int ShowWindow(int hwnd, int command);

		/// <summary>
		/// Win32 show commands for ShowWindow: 0 hides the window and 1 shows it.
		/// </summary>
		private const int SW_HIDE = 0;
		private const int SW_SHOW = 1;

		private bool loggedIn = true;
		public bool LoggedIn
		{
			get { return loggedIn; }
			set
			{
				loggedIn = value;
				RaisePropertyChanged("LoggedIn");
			}
		}

		private Calibration calibrationSetting = new Calibration();
		public Calibration CalibrationSetting
		{
			get { return calibrationSetting; }
			set
			{
				calibrationSetting = value;
				RaisePropertyChanged("CalibrationSetting");
			}
		}

		/// <summary>
		/// Only the test's Id is stored; the object itself is looked up again on each read.
		/// </summary>
		Guid selectedTest;
		public VacuumTest SelectedTest
		{
			// Returns null when no test in the shared list has this Id, including when the list is
			// empty.
			get { return Settings.Instance.VacuumTests.FirstOrDefault(t => t.Id.Equals(selectedTest)); }
			set
			{
				// A null value keeps the previous Id, but the notification is still raised.
				if (value != null)
					selectedTest = value.Id;

				RaisePropertyChanged("SelectedTest");
			}
		}

		private ObservableCollection<AppStatus> status = new ObservableCollection<AppStatus>();
		public ObservableCollection<AppStatus> Status
		{
			get { return status; }
			set
			{
				status = value;
				RaisePropertyChanged("Status");
			}
		}

		Languages selectedLanguage;
		public Languages SelectedLanguage
		{
			get { return selectedLanguage; }
			set
			{
				selectedLanguage = value;

				// English maps to the invariant culture (empty name); any other enum value leaves
				// the UI culture unchanged.
				switch (value)
				{
					case Languages.English:
						System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("");
						break;
					case Languages.Danish:
						System.Threading.Thread.CurrentThread.CurrentUICulture = new CultureInfo("da-DK");
						break;
				}

				// The message is sent on every set, even when the value did not change; no
				// property-changed event is raised here.
				Messenger.Default.Send<GenericMessage<Messages>>(new GenericMessage<Messages>(Messages.LangaugeChanged));
			}
		}

		private bool isService = true;
		public bool IsService
		{
			get { return isService; }
			set
			{
				isService = value;
				RaisePropertyChanged("IsService");
			}
		}

		private bool kioskMode = false;
		public bool KioskMode
		{
			get { return kioskMode; }
			set
			{
				try
				{
					// The state goes to Normal and then back to Maximized, raising two
					// notifications, so a bound window re-maximizes with the new resize mode and
					// style.
					if (value)
					{ 
						ShowWindow(FindWindow("Shell_TrayWnd", ""), SW_HIDE);
						WindowStateBinding = WindowState.Normal;
						ResizeModeBinding = ResizeMode.NoResize;
						WindowStateBinding = WindowState.Maximized;
						WindowStyleBinding = WindowStyle.None;
						// Blocks until the helper process exits, so this setter can stall the
						// caller.
						HideCharms();
					}
					else
					{
						ShowWindow(FindWindow("Shell_TrayWnd", ""), SW_SHOW);
						ResizeModeBinding = ResizeMode.CanResize;
						WindowStateBinding = WindowState.Maximized;
						WindowStyleBinding = WindowStyle.SingleBorderWindow;
					}
				}
				catch (Exception exc)
				{
					// Failures are only logged, and kioskMode is still stored below, so the flag
					// can differ from the actual window state.
					ErrorLog.Instance.Log("AppSettings KioskMode: " + exc);
				}

				kioskMode = value;
				RaisePropertyChanged("KioskMode");
			}
		}

		private ResizeMode resizeModeBinding = ResizeMode.CanResize;
		public ResizeMode ResizeModeBinding
		{
			get { return resizeModeBinding; }
			set
			{
				resizeModeBinding = value;
				RaisePropertyChanged("ResizeModeBinding");
			}
		}

		private WindowState windowStateBinding = WindowState.Maximized;
		public WindowState WindowStateBinding
		{
			get { return windowStateBinding; }
			set
			{
				windowStateBinding = value;
				RaisePropertyChanged("WindowStateBinding");
			}
		}

		private WindowStyle windowStyleBinding = WindowStyle.SingleBorderWindow;
		public WindowStyle WindowStyleBinding
		{
			get { return windowStyleBinding; }
			set
			{
				windowStyleBinding = value;
				RaisePropertyChanged("WindowStyleBinding");
			}
		}

		/// <summary>
		/// The helper path is resolved against the current working directory; if the file is
		/// absent, nothing runs. The call waits for the process to exit, and start failures are
		/// logged.
		/// </summary>
		public void HideCharms()
		{
			if (System.IO.File.Exists(Path.GetFullPath("CharmsExecuteable/CharmsHider.exe")))
			{
				ProcessStartInfo processInfo = new ProcessStartInfo();
				processInfo.CreateNoWindow = true;
				processInfo.UseShellExecute = false;
				processInfo.FileName = Path.GetFullPath("CharmsExecuteable/CharmsHider.exe");
				processInfo.WindowStyle = ProcessWindowStyle.Hidden;

				try
				{
					using (Process exeProcess = Process.Start(processInfo))
					{
						exeProcess.WaitForExit();
					}
				}
				catch (Exception exc)
				{
					ErrorLog.Instance.Log("AppSettings HideCharms: " + exc);
				}
			}
		}

		public LocalSettings()
		{
		}

		/// <summary>
		/// Each entry has its own try block, so a bad entry is logged and the remaining ones still
		/// load. Kiosk mode, the selected test and the language go through their setters, so the
		/// same side effects happen as when they are set at run time.
		/// </summary>
		public LocalSettings(SerializationInfo info, StreamingContext ctxt)
		{
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry entry = enumerator.Current;
				try
				{
					switch (entry.Name)
					{
						case "LoggedIn": loggedIn = (bool)entry.Value; break;
						case "KioskMode": KioskMode = (bool)entry.Value; break;
						case "IsService": isService = (bool)entry.Value; break;
						case "SelectedTest": SelectedTest = (VacuumTest)entry.Value; break;
						case "CalibrationSetting": calibrationSetting = (Calibration)entry.Value; break;
						case "SelectedLanguage": SelectedLanguage = (Languages)entry.Value; break;
					}
				}
				catch (Exception exc)
				{
					ErrorLog.Instance.Log("LocalSettings Load: " + exc);
				}
			}
		}

		/// <summary>
		/// SelectedTest is written as the full resolved VacuumTest, or null when the Id has no
		/// match; the loader then keeps only its Id.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("LoggedIn", LoggedIn);
			info.AddValue("KioskMode", this.KioskMode);
			info.AddValue("CalibrationSetting", CalibrationSetting);
			info.AddValue("IsService", this.IsService);
			info.AddValue("SelectedTest", this.SelectedTest);
			info.AddValue("SelectedLanguage", this.SelectedLanguage);
		}
	}
}
