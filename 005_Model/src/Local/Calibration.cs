/*
 * Stores one calibration: a serial-number string and three integer pressure readings, labelled
 * zero, 1000 and 900. Each setter raises a change notification. The values persist through
 * ISerializable as four named entries, and they are read back by name. Any entry missing from the
 * stream leaves that field at its initializer default. _1mb derives a per-unit scale from the 900
 * and 1000 readings.
 */
using GalaSoft.MvvmLight;
using System;
using System.Runtime.Serialization;

namespace Model.Local
{
	[Serializable]
	public class Calibration : ObservableObject, ISerializable
	{
		private string ftdiSerialNumber = string.Empty;
		public string FTDISerialNumber
		{
			get { return ftdiSerialNumber; }
			set
			{
				ftdiSerialNumber = value;
				RaisePropertyChanged("FTDISerialNumber");
			}
		}

		private int zeroPressure = 2124;
		public int ZeroPressure
		{
			get { return zeroPressure; }
			set
			{
				zeroPressure = value;
				RaisePropertyChanged("ZeroPressure");
			}
		}

		private int _1000pressure = 2205;
		public int _1000Pressure
		{
			get { return _1000pressure; }
			set
			{
				_1000pressure = value;
				RaisePropertyChanged("_1000Pressure");
			}
		}

		private int _900pressure = 2657;
		public int _900Pressure
		{
			get { return _900pressure; }
			set
			{
				_900pressure = value;
				RaisePropertyChanged("_900Pressure");
			}
		}

		/// <summary>
		/// Copies each of the three pressure values from c only when it differs, so only changed
		/// properties raise notifications; the serial number is left untouched.
		/// </summary>
		public void UpdateIfNewer(Calibration c)
		{
			if (c.ZeroPressure != this.ZeroPressure)
				this.ZeroPressure = c.ZeroPressure;

			if (c._1000Pressure != this._1000Pressure)
				this._1000Pressure = c._1000Pressure;

			if (c._900Pressure != this._900Pressure)
				this._900Pressure = c._900Pressure;
		}

		public Calibration()
		{ }

		/// <summary>
		/// Assigns fields directly, so building a copy raises no change notifications.
		/// </summary>
		public Calibration(Calibration c)
		{
			this.ftdiSerialNumber = c.FTDISerialNumber;
			this.zeroPressure = c.ZeroPressure;
			this._1000pressure = c._1000Pressure;
			this._900pressure = c._900Pressure;
		}

		/// <summary>
		/// Entries may come in any order and unknown names are ignored; an absent entry keeps the
		/// default (2124, 2205 or 2657).
		/// </summary>
		public Calibration(SerializationInfo info, StreamingContext ctxt)
		{
			SerializationInfoEnumerator enumerator = info.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry entry = enumerator.Current;
				switch (entry.Name)
				{
					case "FTDISerialNumber": ftdiSerialNumber = (string)entry.Value; break;
					case "ZeroPressure": zeroPressure = (int)entry.Value; break;
					case "_1000Pressure": _1000pressure = (int)entry.Value; break;
					case "_900Pressure": _900pressure = (int)entry.Value; break;
				}
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("FTDISerialNumber", FTDISerialNumber);
			info.AddValue("ZeroPressure", this.ZeroPressure);
			info.AddValue("_1000Pressure", this._1000Pressure);
			info.AddValue("_900Pressure", this._900Pressure);
		}

		public double _1mb
		{
			get
			{
				// Dividing by 100.0 keeps the fraction; with the defaults, (2657 - 2205) / 100.0 =
				// 4.52.
				return (_900Pressure - _1000Pressure) / 100.0;
			}
		}
	}
}
