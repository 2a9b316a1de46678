/*
 * Defines a vacuum test configuration and the Guide steps shown with it. VacuumTest holds an Id,
 * vacuum limits, three time spans, two constants, three error flags, input requirements, an image,
 * and setup and finish guide lists. A Guide holds text and an optional image. Both types write
 * images as PNG bytes and rebuild a BitmapImage from those bytes when loading. StartVacuum and
 * FinishedVacuum also reset the public adjusted fields, so any adjustment made elsewhere lasts
 * only until the next set.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;
using LogHandler;

namespace Model.Test
{
	[Serializable]
	public class Guide : ObservableObject, ISerializable
	{
		private string text = string.Empty;
		private BitmapImage img;

		public Guide()
		{ }

		/// <summary>
		/// An "Img" entry is decoded only when present and non-empty; otherwise Img stays null.
		/// </summary>
		public Guide(SerializationInfo info, StreamingContext ctxt)
		{
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry entry = enumerator.Current;
				switch (entry.Name)
				{
					case "Text": text = (string)entry.Value; break;
					case "Img":
						{
							byte[] data = (byte[])entry.Value;
							if (data.Length == 0)
								break;

							using (var ms = new System.IO.MemoryStream(data))
							{
								BitmapImage img = new BitmapImage();
								img.BeginInit();
								// OnLoad makes EndInit read the whole stream into memory, which
								// lets the MemoryStream be disposed at the end of the using block.
								img.CacheOption = BitmapCacheOption.OnLoad;
								img.StreamSource = ms;
								img.EndInit();

								Img = img;
							}
						}
						break;
				}
			}
		}

		public string Text
		{
			get { return text; }
			set
			{
				text = value;
				RaisePropertyChanged("Text");
			}
		}

		public BitmapImage Img
		{
			get { return img; }
			set
			{
				img = value;
				RaisePropertyChanged("Img");
			}
		}

		/// <summary>
		/// Text is always written. "Img" is added only for a non-null image; if PNG encoding fails,
		/// the error is logged and the entry is omitted, so reloading yields no image.
		/// </summary>
		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("Text", Text);

			try
			{
				if (Img != null)
				{
					var encoder = new PngBitmapEncoder();
					encoder.Frames.Add(BitmapFrame.Create(Img));

					using (var ms = new System.IO.MemoryStream())
					{
						encoder.Save(ms);
						info.AddValue("Img", ms.ToArray());
					}
				}
			}
			catch (Exception exc)
			{
				ErrorLog.Instance.Log("Demo GetObjectData: " + exc);
			}
		}
	}

	[Serializable]
	public class VacuumTest : ObservableObject, ISerializable
	{
		/// <summary>
		/// Defaults: a new Id, start vacuum -100, finish vacuum -20, test and reach times of one
		/// minute, and a fallback time of 30 seconds.
		/// </summary>
		private Guid id = Guid.NewGuid();
		private string name = string.Empty;
		private bool enabled = true;
		private bool previewImage = true;
		private BitmapImage img;

		private int startVacuum = -100;
		private int finishedVacuum = -20;
		private TimeSpan testTime = new TimeSpan(0, 1, 0);
		private TimeSpan reachTime = new TimeSpan(0, 1, 0);
		private TimeSpan fallbackTime = new TimeSpan(0, 0, 30);
		private int baloonConstant = 5;
		private int adjustmentConstant = 5;

		private bool error50 = true;
		private bool error70 = true;
		private bool error100 = true;

		private ObservableCollection<Guide> setupGuides = new ObservableCollection<Guide>();
		private ObservableCollection<Guide> finishGuides = new ObservableCollection<Guide>();

		public VacuumTest()
		{ }

		public VacuumTest(Guid _id)
		{
			id = _id;
		}

		public Guid Id
		{
			get { return id; }
		}

		public string Name
		{
			get { return name; }
			set
			{
				name = value;
				RaisePropertyChanged("Name");
			}
		}

		public bool Enabled
		{
			get { return enabled; }
			set
			{
				enabled = value;
				RaisePropertyChanged("Enabled");
			}
		}

		public bool PreviewImage
		{
			get { return previewImage; }
			set
			{
				previewImage = value;
				RaisePropertyChanged("PreviewImage");
			}
		}

		/// <summary>
		/// The copy constructor does not copy this, so a copy starts at default(DateTime); it is
		/// filled only from the stream.
		/// </summary>
		public DateTime LastEdit { get; set; }

		public int StartVacuum
		{
			get { return startVacuum; }
			set
			{
				startVacuum = value;
				// Each set overwrites the adjusted copy, discarding any previous adjustment.
				adjustedStartVacuum = value;

				RaisePropertyChanged("StartVacuum");
			}
		}
		/// <summary>
		/// Public field set only through the StartVacuum setter; a test built with the default
		/// constructor holds 0 here while StartVacuum is -100, until StartVacuum is set.
		/// </summary>
		public int adjustedStartVacuum;

		public int FinishedVacuum
		{
			get { return finishedVacuum; }
			set
			{
				finishedVacuum = value;
				adjustedFinishedVacuum = value;

				RaisePropertyChanged("FinishedVacuum");
			}
		}
		/// <summary>
		/// Set only through the FinishedVacuum setter, so it likewise stays 0 until FinishedVacuum
		/// is assigned.
		/// </summary>
		public int adjustedFinishedVacuum;

		public TimeSpan TestTime
		{
			get { return testTime; }
			set
			{
				testTime = value;
				RaisePropertyChanged("TestTime");
			}
		}

		public TimeSpan ReachTime
		{
			get { return reachTime; }
			set
			{
				reachTime = value;
				RaisePropertyChanged("ReachTime");
			}
		}

		public TimeSpan FallbackTime
		{
			get { return fallbackTime; }
			set
			{
				fallbackTime = value;
				RaisePropertyChanged("FallbackTime");
			}
		}

		public int BaloonConstant
		{
			get { return baloonConstant; }
			set
			{
				baloonConstant = value;
				RaisePropertyChanged("BaloonConstant");
			}
		}

		public int AdjustmentConstant
		{
			get { return adjustmentConstant; }
			set
			{
				adjustmentConstant = value;
				RaisePropertyChanged("AdjustmentConstant");
			}
		}

		public bool Error50
		{
			get { return error50; }
			set
			{
				error50 = value;
				RaisePropertyChanged("Error50");
			}
		}

		public bool Error70
		{
			get { return error70; }
			set
			{
				error70 = value;
				RaisePropertyChanged("Error70");
			}
		}

		public bool Error100
		{
			get { return error100; }
			set
			{
				error100 = value;
				RaisePropertyChanged("Error100");
			}
		}

		private bool usingWorkorder = false;
		public bool UsingWorkorder
		{
			get { return usingWorkorder; }
			set
			{
				usingWorkorder = value;
				RaisePropertyChanged("UsingWorkorder");
			}
		}

		private bool usingSerial = false;
		public bool UsingSerial
		{
			get { return usingSerial; }
			set
			{
				usingSerial = value;
				RaisePropertyChanged("UsingSerial");
			}
		}

		public BitmapImage Img
		{
			get { return img; }
			set
			{
				img = value;
				RaisePropertyChanged("Img");
			}
		}

		public ObservableCollection<Guide> SetupGuides
		{
			get { return setupGuides; }
			set
			{
				setupGuides = value;
				RaisePropertyChanged("SetupGuides");
			}
		}

		public ObservableCollection<Guide> FinishGuides
		{
			get { return finishGuides; }
			set
			{
				finishGuides = value;
				RaisePropertyChanged("FinishGuides");
			}
		}

		/// <summary>
		/// Keeps the source Id, so the copy and the original share an identity and both resolve as
		/// the same selected test. The image is cloned, and most values go through setters, which
		/// also refreshes the adjusted fields. LastEdit is not copied.
		/// </summary>
		public VacuumTest(VacuumTest _vacuumTest)
		{
			id = _vacuumTest.Id;
			if (_vacuumTest.Img != null)
				img = _vacuumTest.Img.Clone();
			name = _vacuumTest.Name;
			enabled = _vacuumTest.Enabled;
			this.UsingWorkorder = _vacuumTest.UsingWorkorder;
			this.UsingSerial = _vacuumTest.UsingSerial;
			this.StartVacuum = _vacuumTest.StartVacuum;
			this.FinishedVacuum = _vacuumTest.FinishedVacuum;
			this.TestTime = _vacuumTest.TestTime;
			this.ReachTime = _vacuumTest.ReachTime;
			this.FallbackTime = _vacuumTest.FallbackTime;
			this.AdjustmentConstant = _vacuumTest.AdjustmentConstant;
			this.BaloonConstant = _vacuumTest.BaloonConstant;
			this.Error50 = _vacuumTest.Error50;
			this.Error70 = _vacuumTest.Error70;
			this.Error100 = _vacuumTest.Error100;
			this.PreviewImage = _vacuumTest.PreviewImage;

			// The new lists hold the same Guide objects as the source, so editing a guide in
			// either test changes both.
			foreach (Guide g in _vacuumTest.SetupGuides)
				this.SetupGuides.Add(g);

			foreach (Guide g in _vacuumTest.FinishGuides)
				this.FinishGuides.Add(g);
		}

		/// <summary>
		/// StartVacuum and FinishedVacuum load through their setters so the adjusted fields match
		/// the stored values; the other values go straight to fields without notifications.
		/// </summary>
		public VacuumTest(SerializationInfo info, StreamingContext ctxt)
		{
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry entry = enumerator.Current;
				switch (entry.Name)
				{
					case "Id": id = (Guid)entry.Value; break;
					case "Name": name = (string)entry.Value; break;
					case "Enabled": enabled = (bool)entry.Value; break;
					case "PreviewImage": previewImage = (bool)entry.Value; break;
					case "LastEdit": LastEdit = (DateTime)entry.Value; break;

					case "Img":
						byte[] data = (byte[])entry.Value;
						// An empty byte array leaves Img null; OnLoad below lets the stream be
						// disposed once decoding finishes.
						if (data.Length == 0)
							break;

						using (var ms = new System.IO.MemoryStream(data))
						{
							BitmapImage img = new BitmapImage();
							img.BeginInit();
							img.CacheOption = BitmapCacheOption.OnLoad;
							img.StreamSource = ms;
							img.EndInit();

							Img = img;
						}
						break;

					case "UsingSerial":
						usingSerial = (bool)entry.Value;
						break;
					case "UsingWorkorder":
						usingWorkorder = (bool)entry.Value;
						break;
					case "StartVacuum": StartVacuum = (int)entry.Value; break;
					case "FinishedVacuum": FinishedVacuum = (int)entry.Value; break;
					case "TestTime": testTime = (TimeSpan)entry.Value; break;
					case "ReachTime": reachTime = (TimeSpan)entry.Value; break;
					case "FallbackTime": fallbackTime = (TimeSpan)entry.Value; break;
					case "AdjustmentConstant": adjustmentConstant = (int)entry.Value; break;
					case "BaloonConstant": baloonConstant = (int)entry.Value; break;
					case "Error50": error50 = (bool)entry.Value; break;
					case "Error70": error70 = (bool)entry.Value; break;
					case "Error100": error100 = (bool)entry.Value; break;
					// The guide lists are replaced whole; when an entry is absent, the empty
					// collections from the initializers remain.
					case "SetupGuides": setupGuides = (ObservableCollection<Guide>)entry.Value; break;
					case "FinishGuides": finishGuides = (ObservableCollection<Guide>)entry.Value; break;
				}
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("Id", this.Id);
			info.AddValue("LastEdit", LastEdit);
			info.AddValue("Name", Name);
			info.AddValue("Enabled", this.Enabled);
			info.AddValue("UsingSerial", this.UsingSerial);
			info.AddValue("UsingWorkorder", this.UsingWorkorder);
			info.AddValue("StartVacuum", this.StartVacuum);
			info.AddValue("FinishedVacuum", this.FinishedVacuum);
			info.AddValue("TestTime", this.TestTime);
			info.AddValue("ReachTime", this.ReachTime);
			info.AddValue("FallbackTime", this.FallbackTime);
			info.AddValue("AdjustmentConstant", this.AdjustmentConstant);
			info.AddValue("BaloonConstant", this.BaloonConstant);
			info.AddValue("Error50", this.Error50);
			info.AddValue("Error70", this.Error70);
			info.AddValue("Error100", this.Error100);
			info.AddValue("SetupGuides", this.SetupGuides);
			info.AddValue("FinishGuides", this.FinishGuides);
			info.AddValue("PreviewImage", PreviewImage);

			// The image is added last and only when present; an encoding failure is logged, and
			// the entries already written are kept.
			try
			{
				if (Img != null)
				{
					var encoder = new PngBitmapEncoder();
					encoder.Frames.Add(BitmapFrame.Create(Img));

					using (var ms = new System.IO.MemoryStream())
					{
						encoder.Save(ms);
						info.AddValue("Img", ms.ToArray());
					}
				}
			}
			catch (Exception exc)
			{
				ErrorLog.Instance.Log("Demo GetObjectData: " + exc);
			}
		}
	}
}
