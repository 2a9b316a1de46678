/*
 * Records one run of a vacuum test. A header holds an Id, a device string, the test definition
 * used, serial and work-order numbers and a timestamp. Alongside it sit a result status and a list
 * of measurements, each a device/mb value pair with its own time. Every type persists through
 * ISerializable: it writes named entries, and its deserializing constructor reads them back in any
 * order by switching on the name, ignoring names it does not know. TestResult's copy constructor
 * starts a fresh header that reuses the test and identification numbers.
 */
using GalaSoft.MvvmLight;
using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Model.Test.Result
{
	[Serializable]
	public class TestResultHeader : ObservableObject, ISerializable
	{
		/// <summary>
		/// Each new header gets a fresh Id and the current time; the deserializing constructor
		/// overwrites both when the stream has them.
		/// </summary>
		Guid id = Guid.NewGuid();
		string ftdi = string.Empty;
		VacuumTest usedTest;
		string serialNumber = string.Empty;
		string woNumber = string.Empty;
		DateTime testTime = DateTime.Now;

		public TestResultHeader(VacuumTest _usedTest)
		{
			UsedTest = _usedTest;
		}

		public TestResultHeader(SerializationInfo info, StreamingContext ctxt)
		{
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry entry = enumerator.Current;
				switch (entry.Name)
				{
					case "Id": id = (Guid)entry.Value; break;
					case "UsedTest": usedTest = (VacuumTest)entry.Value; break;
					// Both "FTDI" and "FTDIValue" load into FTDI, but GetObjectData writes only
					// "FTDI".
					case "FTDI":
					case "FTDIValue": FTDI = (string)entry.Value; break;
					case "SerialNumber": SerialNumber = (string)entry.Value; break;
					case "WONumber": WONumber = (string)entry.Value; break;
					case "TestTime": testTime = (DateTime)entry.Value; break;
				}
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("Id", this.Id);
			info.AddValue("UsedTest", UsedTest);
			info.AddValue("FTDI", FTDI);
			info.AddValue("WONumber", WONumber);
			info.AddValue("SerialNumber", SerialNumber);
			info.AddValue("TestTime", TestTime);
		}

		/// <summary>
		/// Read-only; it is fixed at construction or loaded from the stream.
		/// </summary>
		public Guid Id
		{
			get { return id; }
		}

		public string FTDI
		{
			get { return ftdi; }
			set
			{
				ftdi = value;
				RaisePropertyChanged("FTDI");
			}
		}

		public VacuumTest UsedTest
		{
			get { return usedTest; }
			set
			{
				usedTest = value;
				RaisePropertyChanged("UsedTest");
			}
		}

		public string SerialNumber
		{
			get { return serialNumber; }
			set
			{
				serialNumber = value;
				RaisePropertyChanged("SerialNumber");
			}
		}

		public string WONumber
		{
			get { return woNumber; }
			set
			{
				woNumber = value;
				RaisePropertyChanged("WONumber");
			}
		}

		public DateTime TestTime
		{
			get { return testTime; }
			set
			{
				testTime = value;
				RaisePropertyChanged("TestTime");
			}
		}
	}

	[Serializable]
	public class Measurement : ISerializable
	{
		/// <summary>
		/// Stamped when the measurement is created; readonly still allows the deserializing
		/// constructor to replace it with the stored time.
		/// </summary>
		readonly DateTime measurementTime = DateTime.Now;

		public Measurement(int _ftdiValue, int _mbValue)
		{
			this.FTDIValue = _ftdiValue;
			this.mbValue = _mbValue;
		}

		public Measurement(SerializationInfo info, StreamingContext ctxt)
		{
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry entry = enumerator.Current;
				switch (entry.Name)
				{
					case "MeasurementTime": measurementTime = (DateTime)entry.Value; break;
					case "FTDIValue": FTDIValue = (int)entry.Value; break;
					case "mbValue": mbValue = (int)entry.Value; break;
				}
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("MeasurementTime", MeasurementTime);
			info.AddValue("FTDIValue", FTDIValue);
			info.AddValue("mbValue", mbValue);
		}

		public DateTime MeasurementTime
		{
			get { return measurementTime; }
		}

		/// <summary>
		/// Auto-properties, so the stream entries are set through them rather than through fields.
		/// </summary>
		public int FTDIValue { get; set; }
		public int mbValue { get; set; }
	}

	[Serializable]
	public class TestResult : ObservableObject, ISerializable
	{
		private TestResultHeader header;
		private ResultStatus result;
		private ObservableCollection<Measurement> measurements = new ObservableCollection<Measurement>();

		public TestResult(VacuumTest _usedTest)
		{
			header = new TestResultHeader(_usedTest);
		}

		/// <summary>
		/// Builds a fresh header, so the copy gets a new Id and the current time. It shares the
		/// same VacuumTest reference and copies only the serial and work-order numbers. FTDI,
		/// Result and Measurements are not carried over, so the copy starts with the default status
		/// and an empty list.
		/// </summary>
		public TestResult(TestResult _testResult)
		{
			header = new TestResultHeader(_testResult.Header.UsedTest);
			this.Header.SerialNumber = _testResult.header.SerialNumber;
			this.Header.WONumber = _testResult.header.WONumber;
		}

		public TestResult(SerializationInfo info, StreamingContext ctxt)
		{
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry entry = enumerator.Current;
				switch (entry.Name)
				{
					// A missing "Header" entry leaves header null, and a missing "Measurements"
					// entry keeps the empty collection from the initializer.
					case "Header": header = (TestResultHeader)entry.Value; break;
					case "Result": result = (ResultStatus)entry.Value; break;
					case "Measurements": measurements = (ObservableCollection<Measurement>)entry.Value; break;
				}
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("Header", Header);
			info.AddValue("Result", this.Result);
			info.AddValue("Measurements", Measurements);
		}

		/// <summary>
		/// Unlike the other properties, replacing the header raises no change notification.
		/// </summary>
		public TestResultHeader Header
		{
			get { return header; }
			set
			{
				header = value;
			}
		}

		public ResultStatus Result
		{
			get { return result; }
			set
			{
				result = value;
				RaisePropertyChanged("Result");
			}
		}

		public ObservableCollection<Measurement> Measurements
		{
			get { return measurements; }
			set
			{
				measurements = value;
				RaisePropertyChanged("Measurements");
			}
		}
	}
}
