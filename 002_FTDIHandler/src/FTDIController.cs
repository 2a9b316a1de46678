/*
 * Polls for FTDI USB devices roughly every two seconds on a background thread, keeps one
 * FTDIOutputter per accepted device, and picks a calibration for the configured serial number,
 * updating the application status flags in Settings. GetFTDIS enumerates devices through FTD2XX,
 * and CreateDevicelist filters the nodes and compares them by serial with the previous scan to add
 * or drop outputters. The loop then reads the configured device's flash or the database, or hands
 * off to GetAnyCalibrationData when no usable serial is set. The inited flag is set only by
 * SetWatchdog and cleared by Init and GetAnyCalibrationData, so calibration loading repeats until
 * a watchdog has been set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using DatabaseHandler;
using FTD2XX_NET;
using GalaSoft.MvvmLight;
using FTDIHandler.Outputter;
using LogHandler;
using Model;
using Model.Local;
using System.Xml.Serialization;
using System.Threading;

namespace FTDIHandler {
	internal class DMXDefinitions {
		/// <summary>
		/// CreateDevicelist compares each node's ftHandle with this value (zero) to decide whether
		/// a newly seen device is accepted.
		/// </summary>
		public static int HANDLE_READY = 0;
	}

	public class FTDISettings {
		#region Ctor

		/// <summary>
		/// These defaults live in the single instance held by FTDIController, and that same
		/// instance is passed to every FTDIOutputter it creates.
		/// </summary>
		public FTDISettings() {
			this.Databits = 8;
			this.BaudRate = 1000000;
			this.BaudBreakRate = 500000;
			this.Stopbits = 0;
			this.Parity = 0;
			this.FlowControl = 0;
			this.Latency = 2;
			this.Purge = 1;
			this.RTS = false;
			this.DTR = false;
			this.Timeout = 100;

		}

		#endregion

		#region Attributes

		public byte Databits {
			get;
			set;
		}

		public uint BaudBreakRate {
			get;
			set;
		}

		public uint BaudRate {
			get;
			set;
		}

		public byte Stopbits {
			get;
			set;
		}

		public byte Parity {
			get;
			set;
		}

		public ushort FlowControl {
			get;
			set;
		}

		public byte Latency {
			get;
			set;
		}

		public byte Purge {
			get;
			set;
		}

		public bool RTS {
			get;
			set;
		}

		public bool DTR {
			get;
			set;
		}

		public uint Timeout {
			get;
			set;
		}

		#endregion

	}

	public sealed class FTDIController : ObservableObject {

		#region Singleton

		private static volatile FTDIController instance = null;
		private static object lockInstance = new object();

		/// <summary>
		/// Double-checked locking: the outer check skips the lock once the instance exists, and the
		/// inner check stops two racing threads from both constructing, which would start two
		/// polling threads.
		/// </summary>
		public static FTDIController Instance {
			get {
				if( instance == null ) {
					lock( lockInstance ) {
						if( instance == null ) {
							instance = new FTDIController();
						}
					}
				}
				return instance;
			}
		}
		#endregion

		#region Attributes

		private FTDISettings s = new FTDISettings();
		/// <summary>
		/// Used only to enumerate devices in GetFTDIS.
		/// </summary>
		private FTDI f = new FTDI();

		/// <summary>
		/// Accepted nodes from the previous scan, kept so the next scan can tell which serials
		/// appeared and which disappeared.
		/// </summary>
		private List<FTDI.FT_DEVICE_INFO_NODE> ftdiNodeList = new List<FTDI.FT_DEVICE_INFO_NODE>();

		private List<FTDIOutputter> ftdiOutputters = new List<FTDIOutputter>();

		/// <summary>
		/// Returns null for a null or empty serial and when no outputter matches; otherwise the
		/// first match.
		/// </summary>
		public FTDIOutputter GetFTDIBySerial(string serial) {
			if( string.IsNullOrEmpty( serial ) ) {
				return null;
			}

			return FTDIOutputters.FirstOrDefault( f => f.Serial.Equals( serial ) );
		}

		/// <summary>
		/// Exposes the live list, which the polling thread adds to and removes from.
		/// </summary>
		public List<FTDIOutputter> FTDIOutputters {
			get {
				return ftdiOutputters;
			}
		}

		#endregion


		#region Init

		private FTDIController() {
			#region Task

			// The thread is started as a background thread, so it does not keep the process alive.
			new Thread( new ThreadStart( () => {
				Stopwatch sw = new Stopwatch();
				sw.Start();

				while( true ) {
					this.GetFTDIS();

					#region Stopwatch

					// The stopwatch counts from the last restart, so the scan time is included. If
					// GetFTDIS took 0.5 s, the loop sleeps in 200 ms steps until 2 s have passed;
					// if it took longer than 2 s, it does not wait at all.
					while( sw.Elapsed.TotalSeconds < 2.0 ) {
						Thread.Sleep( 200 );
					}
					sw.Restart();

					#endregion

					#region usb Device empty

					if( string.IsNullOrEmpty( Settings.Instance.Local.CalibrationSetting.FTDISerialNumber ) ) {
						this.GetAnyCalibrationData();
						continue;
					}
					#endregion

					#region ftdioutputter not exist
                    
					// The configured device is not among the current outputters, for example
					// because it was unplugged or filtered out, so a calibration is chosen from
					// whatever devices are present.
					if( this.GetFTDIBySerial( Settings.Instance.Local.CalibrationSetting.FTDISerialNumber ) == null ) {
						if( Settings.Instance.Local.Status.Contains( AppStatus.NoDevice ) ) {
							//remove No Device State
							Settings.Instance.Local.Status.Remove( AppStatus.NoDevice );
						}
						this.GetAnyCalibrationData();
						continue;
					}

					//remove No Device State
					if( Settings.Instance.Local.Status.Contains( AppStatus.NoDevice ) ) {
						Settings.Instance.Local.Status.Remove( AppStatus.NoDevice );
					}
					#endregion

					#region init FTDI

					// Runs once per successful setup. When the flash is empty and no database
					// calibration is found, inited stays false and the whole step is retried on
					// the next pass.
					if( !inited ) {
						#region Get Cal ftdichip

						// An empty array means the chip holds no calibration.
						byte[] json = this.GetFTDIBySerial( Settings.Instance.Local.CalibrationSetting.FTDISerialNumber ).ReadFromFlash();
						if( json.Length != 0 ) {
							//remove NoDatabase State
							if( Settings.Instance.Local.Status.Contains( AppStatus.NoDatabase ) ) {
								Settings.Instance.Local.Status.Remove( AppStatus.NoDatabase );
							}

							// The bytes are parsed as XML into a Calibration. A parse error is
							// only logged, and SetWatchdog below still runs, so inited becomes
							// true and the flash is not read again.
							using( MemoryStream stream = new MemoryStream( json ) ) {
								try {
									XmlSerializer szr = new XmlSerializer( typeof( Calibration ) );
									Calibration calibrationToCheck = (Calibration)szr.Deserialize( stream );
									if( calibrationToCheck != null ) {
										// The parsed calibration goes through UpdateIfNewer and
										// does not replace the current setting outright.
										Settings.Instance.Local.CalibrationSetting.UpdateIfNewer( calibrationToCheck );
									}
								} catch( Exception ex ) {
									ErrorLog.Instance.Log( "FTDIController: " + ex, false );
								}
							}

							this.SetWatchdog( this.GetFTDIBySerial( Settings.Instance.Local.CalibrationSetting.FTDISerialNumber ) );

							//remove NoFTDIChip State
							if( Settings.Instance.Local.Status.Contains( AppStatus.NoCalibration ) ) {
								Settings.Instance.Local.Status.Remove( AppStatus.NoCalibration );
							}

						} else {
							#region Get Cal from DB

							//Wenn Service, keine Calibration aus DB holen
							if( !Settings.Instance.Local.IsService ) {
								Calibration calibration = DBController.Instance.GetCalibration( Settings.Instance.Local.CalibrationSetting.FTDISerialNumber );
								if( calibration != null ) {
									Settings.Instance.Local.CalibrationSetting = new Calibration( calibration ); //copy
                                    this.SetWatchdog( this.GetFTDIBySerial( Settings.Instance.Local.CalibrationSetting.FTDISerialNumber ) );

									//remove NoFTDIChip State
									if( Settings.Instance.Local.Status.Contains( AppStatus.NoCalibration ) ) {
										Settings.Instance.Local.Status.Remove( AppStatus.NoCalibration );
									}
								} else {
									#region No Calibration

									// Status is treated as a set: checking Contains before Add
									// keeps each flag present at most once.
									if( !Settings.Instance.Local.Status.Contains( AppStatus.NoCalibration ) ) {
										Settings.Instance.Local.Status.Add( AppStatus.NoCalibration );
									}

									//remove No Device State
									if( Settings.Instance.Local.Status.Contains( AppStatus.NoDevice ) ) {
										Settings.Instance.Local.Status.Remove( AppStatus.NoDevice );
									}

									#endregion

								}
							} else {
								#region No calibration

								if( !Settings.Instance.Local.Status.Contains( AppStatus.NoDatabase ) ) {
									Settings.Instance.Local.Status.Add( AppStatus.NoDatabase );
								}

								//remove No Device State
								if( Settings.Instance.Local.Status.Contains( AppStatus.NoDevice ) ) {
									Settings.Instance.Local.Status.Remove( AppStatus.NoDevice );
								}

								#endregion

							}

							#endregion
						}

						#endregion
					}

					#endregion

				}


			} ) ) { IsBackground = true }.Start();
			#endregion

		}

		/// <summary>
		/// Forces the next loop pass to load the calibration and set the watchdog again for the
		/// configured device.
		/// </summary>
		public void Init() {
			this.inited = false;
		}

		/// <summary>
		/// Tries each outputter's flash in list order, then the database, then a fallback. It
		/// returns at the first device whose flash is empty, so later devices and the database step
		/// are not tried in that case.
		/// </summary>
		private void GetAnyCalibrationData() {
			this.inited = false;

			#region Any Device from List
			foreach( FTDIOutputter f in this.FTDIOutputters ) {
				byte[] json = f.ReadFromFlash();
				if( json.Length != 0 ) {
					//remove NoDatabase State
					if( Settings.Instance.Local.Status.Contains( AppStatus.NoDatabase ) ) {
						Settings.Instance.Local.Status.Remove( AppStatus.NoDatabase );
					}

					using( MemoryStream stream = new MemoryStream( json ) ) {
						try {
							XmlSerializer szr = new XmlSerializer( typeof( Calibration ) );
							Calibration calibrationToCheck = (Calibration)szr.Deserialize( stream );
							if( calibrationToCheck != null ) {
								Settings.Instance.Local.CalibrationSetting = new Calibration( calibrationToCheck );

								SetWatchdog( f );

								//remove NoFTDIChip State
								if( Settings.Instance.Local.Status.Contains( AppStatus.NoCalibration ) ) {
									Settings.Instance.Local.Status.Remove( AppStatus.NoCalibration );
								}

								return;
							}

						} catch( Exception ex ) {
							ErrorLog.Instance.Log( "FTDIController GetAnyCalibrationData: " + ex, false );
						}
					}
				} else {
					//FTDI available, but no calibration on chip
					if( !Settings.Instance.Local.Status.Contains( AppStatus.NoDatabase ) ) {
						Settings.Instance.Local.Status.Add( AppStatus.NoDatabase );
					}
					return;
				}
			}

			#endregion

			#region Any Device from DB
			// This is reached only when the list is empty or every device had non-empty flash that
			// did not parse into a calibration.
			if( !Settings.Instance.Local.IsService ) {
				foreach( FTDIOutputter f in this.FTDIOutputters ) {
					Calibration calibration = DBController.Instance.GetCalibration( f.Serial );
					if( calibration != null ) {
						Settings.Instance.Local.CalibrationSetting = new Calibration( calibration ); //copy

						SetWatchdog( f );

						//remove NoFTDIChip State
						if( Settings.Instance.Local.Status.Contains( AppStatus.NoCalibration ) ) {
							Settings.Instance.Local.Status.Remove( AppStatus.NoCalibration );
						}

						return;
					}
				}
			}
			#endregion

			#region No Device

			//No FTDI available, use no device
			FTDIOutputter ftdioutputter = this.FTDIOutputters.FirstOrDefault();
			// Storing a blank calibration with this device's serial means the next pass finds the
			// outputter by serial and goes through the configured-device path, reading its flash
			// again.
			if( ftdioutputter != null ) {
				Settings.Instance.Local.CalibrationSetting = new Calibration {
					FTDISerialNumber = ftdioutputter.Serial
				};


				if( !Settings.Instance.Local.Status.Contains( AppStatus.NoCalibration ) ) {
					Settings.Instance.Local.Status.Add( AppStatus.NoCalibration );
				}

				//remove no Device State
				if( Settings.Instance.Local.Status.Contains( AppStatus.NoDevice ) ) {
					Settings.Instance.Local.Status.Remove( AppStatus.NoDevice );
				}
			} else {
				// With no outputters, GetFTDIBySerial returns null for any serial, so the next
				// pass comes back here until a device appears.
				Settings.Instance.Local.CalibrationSetting = new Calibration();
				//add no Device State
				if( !Settings.Instance.Local.Status.Contains( AppStatus.NoDevice ) ) {
					Settings.Instance.Local.Status.Add( AppStatus.NoDevice );
				}

				//remove NoFTDIChip State
				if( Settings.Instance.Local.Status.Contains( AppStatus.NoCalibration ) ) {
					Settings.Instance.Local.Status.Remove( AppStatus.NoCalibration );
				}
			}

			#endregion
		}

		/// <summary>
		/// True once SetWatchdog has run for the chosen device.
		/// </summary>
		private bool inited = false;
		/// <summary>
		/// The outputter is put into its default state before the watchdog is set, and only then is
		/// the setup marked done.
		/// </summary>
		private void SetWatchdog( FTDIOutputter ftdiOutputter ) {
			ftdiOutputter.SetDefaultState();
			ftdiOutputter.SetWatchdog();
			this.inited = true;
		}

		#endregion

		#region FTDI Node Infos

		/// <summary>
		/// Asks for the device count first and sizes the node array from it. If the count call
		/// fails or finds no devices, both lists are cleared and every outputter is dropped. The
		/// "GetSerials" change notification is raised on every call.
		/// </summary>
		public void GetFTDIS() {
			uint num_devices = 0;

			FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

			ftStatus = this.f.GetNumberOfDevices( ref num_devices );

			FTDI.FT_DEVICE_INFO_NODE[] nodeList = new FTDI.FT_DEVICE_INFO_NODE[num_devices];
			try {
				if( ftStatus == FTDI.FT_STATUS.FT_OK && num_devices > 0 ) {
					ftStatus = this.f.GetDeviceList( nodeList );
					if( ftStatus == FTDI.FT_STATUS.FT_OK ) {

						this.CreateDevicelist( nodeList );
					}
				} else {
					this.ftdiNodeList.Clear();
					this.FTDIOutputters.Clear();
				}

			} catch( Exception ex ) {
				ErrorLog.Instance.Log( "FTDIController GetFTDIS: " + ex, false );
			}

			this.RaisePropertyChanged( "GetSerials" );
		}

		private void CreateDevicelist( FTDI.FT_DEVICE_INFO_NODE[] nodeList ) {
			try {
				List<FTDI.FT_DEVICE_INFO_NODE> newNodeList = new List<FTDI.FT_DEVICE_INFO_NODE>();
				foreach( FTDI.FT_DEVICE_INFO_NODE node in nodeList ) {

					#region filter devices

					// The description tables are rebuilt for every node. Casting the loop index to
					// the enum assumes its values run from 0 to count-1.
					string[] types = new string[Enum.GetValues( typeof( FTDI_DESCRIPTIONS ) ).Length];
					for( int i = 0; i < Enum.GetValues( typeof( FTDI_DESCRIPTIONS ) ).Length; i++ ) {
						types[i] = GetEnumDescription( (FTDI_DESCRIPTIONS)i );
					}

					string[] devices = new string[Enum.GetValues( typeof( FTDI_TYPES ) ).Length];
					for( int i = 0; i < Enum.GetValues( typeof( FTDI_TYPES ) ).Length; i++ ) {
						devices[i] = GetEnumDescription( (FTDI_TYPES)i );
					}

					if( types.Contains( node.Description.ToString() ) && devices.Contains( node.Type.ToString() ) ) {
						// A new device is accepted only with a zero handle. A device already seen
						// in the previous scan stays accepted even when its handle is no longer
						// zero.
						if( node.ftHandle == (IntPtr)DMXDefinitions.HANDLE_READY || this.ftdiNodeList.FirstOrDefault( s => s.SerialNumber.Equals( node.SerialNumber ) ) != null ) {
							newNodeList.Add( node );
						}

					}
					#endregion
				}

				#region setup FTDI Outputters

				// The lists are compared by serial. With a previous scan of {A, B} and a new one
				// of {B, C}, an outputter is created for C here, A's outputter is removed in the
				// next loop, and B's is kept.
				foreach( FTDI.FT_DEVICE_INFO_NODE newNode in newNodeList ) {
					if( !this.ftdiNodeList.Select( n => n.SerialNumber ).Contains( newNode.SerialNumber ) ) {
						this.FTDIOutputters.Add( new FTDIOutputter( this.s, newNode.SerialNumber ) );
					}
				}

				foreach( FTDI.FT_DEVICE_INFO_NODE oldNode in this.ftdiNodeList ) {
					if( !newNodeList.Select( n => n.SerialNumber ).Contains( oldNode.SerialNumber ) ) {
						// When no outputter matches, FirstOrDefault yields null and Remove simply
						// returns false.
						this.FTDIOutputters.Remove( this.FTDIOutputters.FirstOrDefault( f => f.Serial.Equals( oldNode.SerialNumber ) ) );
					}
				}

				#endregion

				// The stored node list is replaced only after both comparisons finish. If an
				// exception occurs, the previous list is kept for the next scan.
				this.ftdiNodeList = newNodeList;

			} catch( Exception ex ) {
				ErrorLog.Instance.Log( "FTDIController CreateDevicelist: " + ex, false );
			}
		}

		private string GetEnumDescription( Enum value ) {
			try {
				// Reads the enum field's Description attribute and falls back to the enum name
				// when there is none, or after logging any exception, such as for a value with no
				// named field.
				DescriptionAttribute[] attributes = (DescriptionAttribute[])value.GetType().GetField( value.ToString() ).GetCustomAttributes( typeof( DescriptionAttribute ), false );
				return attributes.Length > 0 ? attributes[0].Description : value.ToString();
			} catch( Exception ex ) {
				ErrorLog.Instance.Log( "FTDIController GetEnumDescription: " + ex, false );
			}
			return value.ToString();
		}

		#endregion
	}
}
