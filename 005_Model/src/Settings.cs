/*
 * Provides one process-wide Settings object that holds the shared list of vacuum tests and the
 * LocalSettings. It also exposes static folder and file names built from the user's Documents and
 * profile folders. Instance creates the object lazily, and nothing here loads or saves data; other
 * code assigns VacuumTests and Local.
 */
using System;
using System.Collections.ObjectModel;
using GalaSoft.MvvmLight;
using System.Media;
using LogHandler;
using Model.Test;
using Model.Local;

namespace Model
{
	public sealed class Settings : ObservableObject
	{
		/// <summary>
		/// Personal is the user's Documents folder; every path ends in "/" so a file name can be
		/// appended directly.
		/// </summary>
		public static string SettingsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/ELVABEX/" + "ELVABEX Vacuum Application Data/Settings/";
		public static string SettingsFileName = "Settings.dat";
		public static string LocalVacuumResultsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/ELVABEX/" + "ELVABEX Vacuum Application Data/Local Data/Vacuum Test Logs/";
		public static string DropboxVacuumResultsPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/Dropbox/Produkt test/Vacuum Test/Vacuum Data/Vacuum Test Logs/";
		public static string LocalVacuumTestsPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/ELVABEX/" + "ELVABEX Vacuum Application Data/Local Data/Vacuum Tests/";
		public static string LocalVacuumTestsFileName = "Vacuum_Tests.dat";

		/// <summary>
		/// The field is volatile so that a thread reading it outside the lock sees a fully built
		/// instance.
		/// </summary>
		static volatile Settings instance = null;
		static object lockInstance = new Object();

		private ObservableCollection<VacuumTest> vacuumTests = new ObservableCollection<VacuumTest>();
		private LocalSettings local = new LocalSettings();

		private Settings() { }

		public static Settings Instance
		{
			get
			{
				// Double-checked: the outer test skips the lock once the object exists, and the
				// inner test stops a second thread that waited on the lock from creating another
				// one.
				if (instance == null)
				{
					lock (lockInstance)
					{
						if (instance == null)
							instance = new Settings();
					}
				}
				return instance;
			}
		}

		public ObservableCollection<VacuumTest> VacuumTests
		{
			get { return vacuumTests; }
			set
			{
				vacuumTests = value;
				RaisePropertyChanged("VacuumTests");
			}
		}

		public LocalSettings Local
		{
			get { return local; }
			set
			{
				// A null value keeps the current settings, but the notification is still raised.
				if (value != null)
					local = value;

				RaisePropertyChanged("Local");
			}
		}
	}
}
