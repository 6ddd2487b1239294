using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using Alphaleonis.Win32.Filesystem;
using BackupUtilities;
using BackupSettings.Resources;

namespace BackupSettings.Model
{
	/// <summary>
	/// This is a Model class (M in MVVM) that defines the underlying logical structures and algorithms of the
	/// application.  It is completely independent of any specific UI.
	///
	/// The members store, fetch, and manipulate the data that the application edits.
	/// </summary>
	public class Devices : INotifyPropertyChanged, IDataErrorInfo
	{
		// Tracks whether this device is currently selected in the list of available devices
		private bool _selectedItem;
		/// <summary>
		/// Fields that are never assigned keep their defaults. DeviceId, DeviceLetters and
		/// DeviceSignature start as null, so the letter helpers and IsGptDevice throw until those
		/// are set.
		/// </summary>
		public static Devices CreateNewDevice() { return new Devices(); }

		/// <summary>
		/// This method is the hydrate function which translates the device info RAW string and
		/// encapsulates the data into this object.
		/// </summary>
		/// <param name="devId">WMI DeviceID</param>
		/// <param name="altId">Alternate identifier of the device</param>
		/// <param name="devSig">The VSS disk signature of this device</param>
		/// <param name="devModel">Human-readable device model name</param>
		/// <param name="devLetters">A list of partitions with assigned drive letters</param>
		/// <param name="devCapacity">A numeric value representing total drive capacity of the device</param>
		/// <param name="devCapacityStr">A string representing the OS determined formatted bytes of the device</param>
		/// <param name="devBytesPerSector">A numeric value representing bytes per sector</param>
		/// <param name="devUsedSpace">A numeric value representing used space on the device</param>
		/// <param name="devInterface">A human-readable string of the device interface type</param>
		/// <param name="devType">A numeric value representing the device type, such as SATA, USB, EXT, SD, etc.</param>
		/// <param name="devConnected">A bitwise string representing some properties of the device, currently just IsOnline</param>
		/// <param name="devProtected">"1" when the device is marked as protected</param>
		/// <returns>The newly created device</returns>
		public static Devices CreateDevice(string devId, string altId, string devSig, string devModel,
			string devLetters, string devCapacity, string devCapacityStr, string devBytesPerSector, string devUsedSpace,
			string devInterface, string devType, string devConnected, string devProtected, string devAutoLaunch,
			string devDriverInstalled, string devSource, string devTarget, string devVhdHostCapacity, string devDisable)
		{
			// Every numeric field is read as hexadecimal, so "200" in devBytesPerSector gives 512
			// and "1" in devConnected gives 1. Text that is not hex, or too large for the target
			// type, throws, and no device is returned. DeviceType keeps every bit it is given,
			// including bits no flag names.
			Devices dev = new Devices
			{
				DeviceId = devId,
				AlternateId = altId,
				DeviceSignature = devSig,
				DeviceModel = BackupUtil.CleanupDeviceString(ref devModel),
				DeviceLetters = devLetters,
				DeviceCapacity = Convert.ToUInt64(devCapacity, 16),
				DeviceCapacityStr = devCapacityStr,
				DeviceBytesPerSector = Convert.ToUInt32(devBytesPerSector, 16),
				DeviceUsedSpace = Convert.ToUInt64(devUsedSpace, 16),
				DeviceInterface = devInterface,
				DeviceType = (DeviceInterfaces) (Convert.ToUInt32(devType, 16)),
				ConnectionStatus = Convert.ToUInt32(devConnected, 16),
			};

			// Only bit 0 of ConnectionStatus decides the online state. For example, "3" gives 3 &
			// 1 = 1, so the device is connected, while "2" gives 0, so it is not. The other bits
			// stay only in ConnectionStatus.
			dev.IsDeviceConnected = (dev.ConnectionStatus & 0x1) == 0x1;
			// These flags are true only for exactly "1". Values such as "01", " 1", "true" or null
			// give false.
			dev.IsDeviceProtected = devProtected == "1";
			dev.DeviceAutoLaunch = devAutoLaunch == "1";
			dev.IsDriverInstalled = devDriverInstalled == "1";
			dev.DeviceSource = devSource == "1";
			dev.DeviceTarget = devTarget == "1";
			// _selectedItem is already false on a new device, so this raises no PropertyChanged.
			dev.IsDeviceSelected = false;
			dev.VhdHostCapacity = Convert.ToUInt64(devVhdHostCapacity, 16);
			dev.IsDisableHost = devDisable == "1";

			return dev;
		}
		
		#region Constructor

		// Default strings for device identification
		private string _deviceModel = string.Empty;
		/// <summary>
		/// These start as string.Empty, not the Unidentified text, because the property setters are
		/// bypassed here.
		/// </summary>
		private string _deviceCapacityStr = string.Empty;
		private string _deviceInterface = string.Empty;

		/// <summary>
		/// Instances are created through the factory methods
		/// </summary>
		protected Devices()
		{
		}
		#endregion

		#region Properties

		/// <summary>
		/// Tracks the toggle state of the device selection (highlight)
		/// </summary>
		public bool IsDeviceSelected
		{
			set
			{
				// The event is raised only on a real change, so assigning the same value again is
				// silent.
				if (_selectedItem != value)
				{
					_selectedItem = value;
					// The event name must match the property name exactly, or bindings will not
					// refresh.
					OnPropertyChanged("IsDeviceSelected");
				}
			}
			get
			{
				return _selectedItem;
			}
		}

		/// <summary>
		/// Event that is called when property in our application changes
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Event invocation and the name of the property that changed is passed
		/// </summary>
		/// <param name="propertyName">Name of property if any</param>
		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Device identifier
		/// </summary>
		public string DeviceId { get; set; }

		public string AlternateId { get; set; }
		
		/// <summary>
		/// VSS disk signature
		/// </summary>
		public string DeviceSignature { get; set; }

		/// <summary>
		/// Human readable device model
		/// </summary>
		public string DeviceModel
		{
			set
			{
				// Only an exact empty string is swapped for the placeholder. Null and whitespace
				// are stored as given.
				if (value == string.Empty)
				{
					_deviceModel = AppStrings.Misc_DeviceUnidentified;
				}
				else
				{
					_deviceModel = value;
				}
			}
			get
			{
				return _deviceModel;
			}
		}

		/// <summary>
		/// Drive Letters String
		/// </summary>
		public string DeviceLetters { get; set; }

		/// <summary>
		/// Numeric value of total capacity of this drive
		/// </summary>
		public ulong DeviceCapacity { get; set; }

		/// <summary>
		/// Human readable device total capacity
		/// </summary>
		public string DeviceCapacityStr
		{
			set
			{
				if (value == string.Empty)
				{
					_deviceCapacityStr = AppStrings.App_Unidentified;
				}
				else
				{
					_deviceCapacityStr = value;
				}
			}
			get
			{
				return _deviceCapacityStr;
			}
		}
		public string HostInterface { get; set; }
		public uint DeviceBytesPerSector { get; set; }
		public ulong DeviceUsedSpace { get; set; }

		/// <summary>
		/// Human readable device interface
		/// </summary>
		public string DeviceInterface
		{
			set
			{
				if (value == string.Empty)
				{
					_deviceInterface = AppStrings.App_Unidentified;
				}
				else
				{
					_deviceInterface = value;
				}
			}
			get
			{
				return _deviceInterface;
			}
		}

		/// <summary>
		/// Gets and sets the auto launch mode recorded for the device
		/// </summary>
		public bool DeviceAutoLaunch { get; set; }

		/// <summary>
		/// Gets and sets whether the device driver is installed in this system
		/// </summary>
		public bool IsDriverInstalled { get; set; }

		/// <summary>
		/// Device type as defined in BackupUtilities.DeviceInterfaces
		/// </summary>
		public DeviceInterfaces DeviceType { get; set; }

		/// <summary>
		/// Generic connectivity status of the device
		/// </summary>
		public uint ConnectionStatus { get; set; }

		/// <summary>
		/// Capacity of the VHD host
		/// </summary>
		public ulong VhdHostCapacity { get; set; }

		/// <summary>
		/// Gets and sets whether the host is disabled
		/// </summary>
		public bool IsDisableHost { get; set; }

		/// <summary>
		/// Returns the list of drive letters on this device
		/// </summary>
		/// <returns>List of DirectoryInfo objects containing path and volume label</returns>
		public IList<DirectoryInfo> GetDriveLetterList()
		{
			// ASC_SP and ASC_NUL entries are skipped here, as in GetDriveLetters.
			// This throws if DeviceLetters is null.
			return DeviceLetters.Where(x => x != AppConsts.ASC_SP && x != AppConsts.ASC_NUL).Select(x => new DirectoryInfo(x + ":\\")).ToList();
		}

		/// <summary>
		/// Enumerator Callback: Returns the list of drive letters on this device
		/// </summary>
		public IEnumerable GetDriveLetters()
		{
			foreach (char x in DeviceLetters)
			{
				// Both ASC_SP and ASC_NUL are skipped, and each remaining char is yielded boxed
				// through the non-generic IEnumerable.
				if (x == AppConsts.ASC_SP || x == AppConsts.ASC_NUL)
					continue;

				yield return x;
			}
		}

		public IEnumerable GetPartitionLetters()
		{
			int cnt = DeviceLetters.Length;
			for (int i = 0; i < cnt; i++)
			{
				// Unlike GetDriveLetters, ASC_SP entries are yielded here, and only ASC_NUL is
				// dropped.
				if (DeviceLetters[i] != AppConsts.ASC_NUL)
					yield return DeviceLetters[i];
			}
		}

		/// <summary>
		/// Returns connection status of this device
		/// </summary>
		public bool IsDeviceConnected
		{
			set
			{
				if (_isDeviceConnected != value)
				{
					_isDeviceConnected = value;
					OnPropertyChanged("IsDeviceConnected");
				}
			}
			get
			{
				return _isDeviceConnected;
			}
		}
		private bool _isDeviceConnected;

		/// <summary>
		/// Returns protection status of this device
		/// </summary>
		public bool IsDeviceProtected
		{
			set
			{
				if (_isDeviceProtected != value)
				{
					_isDeviceProtected = value;
					OnPropertyChanged("IsDeviceProtected");
				}
			}
			get
			{
				return _isDeviceProtected;
			}
		}
		private bool _isDeviceProtected;

		/// <summary>
		/// Returns removable media state from device type
		/// </summary>
		public bool IsRemovableMedia
		{
			get { return (DeviceType & DeviceInterfaces.Removable) == DeviceInterfaces.Removable; }
		}

		/// <summary>
		/// Returns VHD state from device type
		/// </summary>
		public bool IsVhdDevice
		{
			get { return (DeviceType & DeviceInterfaces.Vhd) == DeviceInterfaces.Vhd; }
		}

		/// <summary>
		/// Returns SATA state from device type
		/// </summary>
		public bool IsSataDevice
		{
			get { return (DeviceType & DeviceInterfaces.Sata) == DeviceInterfaces.Sata; }
		}

		/// <summary>
		/// Returns USB state from device type
		/// </summary>
		public bool IsUsbDevice
		{
			get { return (DeviceType & DeviceInterfaces.Usb) == DeviceInterfaces.Usb; }
		}

		/// <summary>
		/// Returns SD state from device type
		/// </summary>
		public bool IsSdDevice
		{
			get { return (DeviceType & DeviceInterfaces.Sd) == DeviceInterfaces.Sd; }
		}
		/// <summary>
		/// Returns EXT bootable state from device type USB | SD | ISCSI
		/// </summary>
		public bool IsExtBootDevice
		{
			// The device counts as external when any one of the USB, SD or iSCSI bits is set.
			get { return ((DeviceType & DeviceInterfaces.Usb) == DeviceInterfaces.Usb || (DeviceType & DeviceInterfaces.Sd) == DeviceInterfaces.Sd || (DeviceType & DeviceInterfaces.Iscsi) == DeviceInterfaces.Iscsi); }
		}

		/// <summary>
		/// Returns Firmware Bootable state from device type
		/// </summary>
		public bool IsDeviceBootable
		{
			get { return (DeviceType & DeviceInterfaces.Bootable) == DeviceInterfaces.Bootable; }
			set
			{
				if (!value)
				{
					// Only the bootable bit is cleared or set; every other type flag is kept.
					DeviceType &= ~DeviceInterfaces.Bootable;
				}
				else
				{
					DeviceType |= DeviceInterfaces.Bootable;
				}
			}
		}

		/// <summary>
		/// Returns Full System Device state from the firmware bootable flag of the device type
		/// </summary>
		public bool IsFullSystemDevice
		{
			// This reads and writes the same DeviceIsFirmwareBootable bit as IsDeviceBootable, so
			// setting either one changes both. Neither setter raises PropertyChanged.
			get { return (DeviceType & DeviceInterfaces.Bootable) == DeviceInterfaces.Bootable; }
			set
			{
				if (!value)
				{
					DeviceType &= ~DeviceInterfaces.Bootable;
				}
				else
				{
					DeviceType |= DeviceInterfaces.Bootable;
				}
			}
		}

		/// <summary>
		/// Returns Firewire state from device type
		/// </summary>
		public bool IsFirewireDevice
		{
			get { return (DeviceType & DeviceInterfaces.Firewire) == DeviceInterfaces.Firewire; }
		}

		/// <summary>
		/// Returns Network state from device type
		/// </summary>
		public bool IsNetworkDevice
		{
			get { return (DeviceType & DeviceInterfaces.Network) == DeviceInterfaces.Network; }
		}

		/// <summary>
		/// Returns GPT state from the format of the disk signature
		/// </summary>
		public bool IsGptDevice
		{
			// GPT is told from the layout of the signature, not from DeviceType. A GUID-style
			// signature longer than 10 characters with its first hyphen at index 8 counts as GPT,
			// and anything shorter does not. This throws if DeviceSignature is null.
			get { return DeviceSignature.Length > 10 && DeviceSignature[8] == '-'; }
		}

		/// <summary>
		/// returns Dynamic Disk state from device type
		/// </summary>
		public bool IsDynamicDevice
		{
			get { return (DeviceType & DeviceInterfaces.Dynamic) == DeviceInterfaces.Dynamic; }
		}

		/// <summary>
		/// returns Unavailable state from device type
		/// </summary>
		public bool UnavailableDevice
		{
			get { return (DeviceType & DeviceInterfaces.Unavailable) == DeviceInterfaces.Unavailable; }
		}

		/// <summary>
		/// gets and sets source device state
		/// </summary>
		public bool DeviceSource { get; set; }

		/// <summary>
		/// gets and sets target device state
		/// </summary>
		public bool DeviceTarget { get; set; }

		public string DriveLetterDisplay
		{
			get
			{
				// When no letter qualifies, the result stays null rather than empty.
				string output = null;

				for (int i = 0; i < DeviceLetters.Length; i++)
				{
					// Only uppercase C to Z pass, so A, B, lowercase letters, ASC_SP and ASC_NUL
					// are left out. For letters C and E the result is C:\ then ASC_SP, then E:\
					// then ASC_SP.
					if (DeviceLetters[i] >= 'C' && DeviceLetters[i] <= 'Z')
						output += DeviceLetters[i] + $":\\{AppConsts.ASC_SP}";
				}

				return output;
			}
		}

		public string DeviceDisplay => DeviceInterface + AppConsts.ASC_SP + DeviceCapacityStr;

		/// <summary>
		/// Object level error; always null
		/// </summary>
		string IDataErrorInfo.Error { get { return null; } }

		/// <summary>
		/// IndexOf compares names case-sensitively, so only the exact names "deviceid" and
		/// "interface" are checked. Any other property name, including "DeviceId", gets null, which
		/// means no error.
		/// </summary>
		string IDataErrorInfo.this[string propertyName] { get { return GetValidationError(propertyName); } }

		/// <summary>
		/// Returns whether all validated properties are valid
		/// </summary>
		public bool IsValid
		{
			get
			{
				foreach (string property in ValidatedProperties)
				{
					// This stops at the first property that reports an error.
					if (GetValidationError(property) != null) return false;
				}

				return true;
			}
		}

		/// <summary>
		/// Universal validation facility to check if properties are valid or not
		/// </summary>
		string GetValidationError(string propertyName)
		{
			if (Array.IndexOf(ValidatedProperties, propertyName) < 0) return null;

			string error = null;
			switch (propertyName)
			{
				case "deviceid":
					error = this.ValidateDeviceID();
					break;
				case "interface":
					error = this.ValidateDeviceInterface();
					break;
				default:
					break;
			}
			return error;
		}

		/// <summary>
		/// List of object model properties which are validated
		/// </summary>
		static readonly string[] ValidatedProperties = { "deviceid", "interface" };

		/// <summary>
		/// Quickly validate the drive UID
		/// </summary>
		/// <returns>error string or null</returns>
		string ValidateDeviceID()
		{
			if (IsStringMissing(this.DeviceId))
				return Properties.Strings.Device_Error_MissingDeviceID;

			return null;
		}

		/// <summary>
		/// Quickly validate the drive interface
		/// </summary>
		/// <returns>error string or null</returns>
		string ValidateDeviceInterface()
		{
			// The DeviceInterface setter swaps an empty string for App_Unidentified, so this check
			// fails only for null or whitespace-only values.
			if (IsStringMissing(this.DeviceInterface))
				return Properties.Strings.Device_Error_MissingDeviceInterface;

			return null;
		}

		/// <summary>
		/// Validate and pass bool
		/// </summary>
		/// <param name="value">object to pass</param>
		/// <returns>true or false</returns>
		static bool IsStringMissing(string value)
		{
			// Trim removes all leading and trailing whitespace, so a value made only of spaces or
			// tabs counts as missing.
			return string.IsNullOrEmpty(value) || value.Trim() == string.Empty;
		}
		#endregion
	}
}
