/*
 * Discovers and prepares up to four vJoy devices. ConfigureJoysticks checks ids 1–4 with the
 * driver, keeps a VJoyModel in Joysticks for each usable one, and reports problems through the two
 * events. SetUpDevices rewrites the per-device registry keys under the vjoy service parameters
 * with a report descriptor. It then asks the vJoy install library to reload them.
 */
using System;
using vJoyInterfaceWrap;
using DroidJoyServer.VJoyLogic.VJoyContainer;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using DroidJoyServer.Events;

namespace DroidJoyServer.VJoyLogic
{
	public class VJoyManager: IVJoyManager
	{
		#region Internal Constants
		public const int MAX_DEVICES = 4;
		private const string RegistryKeyLocation = @"SYSTEM\CurrentControlSet\Services\vjoy\Parameters";
		private const string RegistryDataLocationTemp = @"SYSTEM\CurrentControlSet\Services\vjoy\Parameters\Device0";
		#endregion
		
		#region Data members
		private const string HidReportDesctiptor = @"HidReportDesctiptor";
		private const string HidReportDesctiptorSize = @"HidReportDesctiptorSize";
		/// <summary>
		/// Index in the descriptor array that getVJoyDeviceData overwrites with the device id.
		/// </summary>
		private const int idPosition = 11;
		#endregion
		
		#region Properties
		public List<VJoyModel> Joysticks { get; private set; }
		#endregion
		
		#region Singleton implementation
		private static VJoyManager instance;
		
		private VJoyManager()
		{
			Joysticks = new List<VJoyModel>();
		}
		
		public static VJoyManager GetInstance()
		{
			if (instance != null)
			{
				return instance;
			}
			
			instance = new VJoyManager();
			
			return instance;
		}
		#endregion
		
		#region Events
		public event EventHandler<VJoyDeviceErrorEventArgs> DeviceExceptionMessages;
		public event EventHandler<VJoyDriverErrorEventArgs> DriverExceptionMessages;
		#endregion
		
		#region Methods
		public void ConfigureJoysticks()
		{
			// Rebuilding from empty keeps a repeated call from listing a device twice.
			if (Joysticks.Count > 0)
			{
				Joysticks.Clear();
			}
			
			var exceptionMessages = new List<string>();
			
			for (uint id = 1; id < 5; id++)
			{
				var exceptionFlag = false;
				
				var joystick = new vJoy();
				
				if (joystick.vJoyEnabled() == false) 
				{
					// A disabled driver ends the whole pass here; devices from earlier ids stay in
					// Joysticks, and no device error event is raised.
					DriverExceptionMessages(this, new VJoyDriverErrorEventArgs("Device driver not enabled: Failed to get driver attributes."));
					return;
				}

				var status = joystick.GetVJDStatus(id);

   				switch (status)
				{
				case VjdStat.VJD_STAT_OWN:
					Console.WriteLine("vJoy Device {0} already owned." , id);
					break;
				case VjdStat.VJD_STAT_FREE:
					Console.WriteLine("vJoy Device {0} is free." , id);
					break;
				case VjdStat.VJD_STAT_BUSY:
					exceptionMessages.Add(string.Format("Device {0} is already owned by another application." , id));
					exceptionFlag = true;
					break;
				// A missing device is only written to the console, so it never appears in the
				// error event.
				case VjdStat.VJD_STAT_MISS:
					Console.WriteLine(string.Format("Device {0} is not installed or disabled." , id));
					exceptionFlag = true;
					break;
				default:
					exceptionMessages.Add(string.Format("General error, could not instantiate device {0}." , id));
					exceptionFlag = true;
					break;

				}

				if (!exceptionFlag)
				{
					// A failed acquire is recorded as an error, but the device is still added
					// below.
					if (!joystick.AcquireVJD(id))
					{
						exceptionMessages.Add(string.Format("Could not acquire device {0}." , id));
					}
					
					long maxValues = 0;
					joystick.GetVJDAxisMax(id, HID_USAGES.HID_USAGE_X, ref maxValues); 
					
					var buttonNumbers = joystick.GetVJDButtonNumber(id);

					Joysticks.Add(new VJoyModel(id, joystick, buttonNumbers, maxValues));
				}
			}
			
			// Check exceptions
			if (exceptionMessages.Count > 0)
			{
				// All messages from the pass are reported together, once, after the loop.
				DeviceExceptionMessages(this, new VJoyDeviceErrorEventArgs(exceptionMessages));
			}
		}
		
		public int GetNumberOfGamepadDevices()
		{
			return Joysticks.Count;
		}
		
		public bool SetUpDevices(int count)
		{
			try
			{
				// Clears Device01 to Device04 first; each key name is the prefix plus i, e.g.
				// Device0 plus 1.
				deleteVJoyDeviceSubKeys();
				
				for (var i = 1; i <= count; i++)
				{
					// check base key for device
					var deviceRegistryKey = Registry.LocalMachine.OpenSubKey(RegistryDataLocationTemp + i);
					if (deviceRegistryKey == null)
					{
						deviceRegistryKey = Registry.LocalMachine.CreateSubKey(RegistryDataLocationTemp + i);
					}
					
					using (deviceRegistryKey)
					{
						var data = getVJoyDeviceData(i);
						if (data == null)
						{
							// A count above 4 gets no descriptor, so the method returns false
							// after writing the earlier devices and without the refresh.
							return false;
						}

						deviceRegistryKey.SetValue(HidReportDesctiptor, data);
						deviceRegistryKey.SetValue(HidReportDesctiptorSize, data.Length);
					}
				}
				
				// Reloads the driver configuration, passing the installed interface version cast
				// to the unsigned type the import declares.
				refresh_vjoy_specific((ushort)getvJoyVersion());
				
				return true;
			}
			catch (Exception)
			{
				// Any exception from the registry or the native calls is reported only as false.
				return false;
			}
		}

		private void deleteVJoyDeviceSubKeys()
		{	
			for (var i = 1; i <= MAX_DEVICES; i++)
			{
				// A missing key is ignored because throwOnMissingSubKey is false.
				Registry.LocalMachine.DeleteSubKey(RegistryDataLocationTemp + i, false);
			}
		}
		
		internal static byte[] getVJoyDeviceData(int id)
		{		
			// Only ids 1–4 get data; any other id returns null.
			if (id <= 0 || id >= 5)
			{
				return null;
			}
			
			var data = new byte[] { 5, 1, 21, 0, 9, 4, 161, 1, 5, 1, 133, 1, 9, 1, 0x15, 0x00, 0x26, 0xFF, 0x7F, 0x75, 0x20, 0x95, 0x01, 0xA1, 0x00, 9, 48, 129, 02, 9, 49, 129, 02, 129, 01, 9, 51, 129, 02, 9, 52, 129, 02, 129, 01, 129, 01, 129, 01, 0xC0, 21, 0, 39, 60, 140, 0, 0, 53, 0, 71, 60, 140, 0, 0, 101, 20, 117, 32, 149, 1, 9, 57, 129, 2, 149, 3, 129, 1, 5, 9, 21, 0, 37, 1, 85, 0, 101, 0, 25, 1, 41, 14, 117, 1, 149, 14, 129, 2, 117, 114, 149, 1, 129, 1, 192};
			// Each call builds a new array, so setting the id byte affects only this device's
			// copy.
			data[idPosition] = (byte)id;
			
			return data;
		}
		#endregion
		
		#region DLL wrap functions
		[DllImport("vJoyInstall.dll")]
		private static extern void refresh_vjoy_specific(UInt16 Revision);
		[DllImport("vJoyInterface.dll", EntryPoint = "GetvJoyVersion")]
		private static extern Int16 getvJoyVersion();
		#endregion
	}
}
