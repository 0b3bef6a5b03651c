/*
 * Main window controller. It watches the local HID device list, creates one
 * DeviceConnectionManager per device path and shows their status and progress in the window's
 * labels and progress bar. It implements IEnvironmentManager as the callback target for those
 * managers, and forwards network availability changes to them. The window is minimized while no
 * device is present and restored when one appears. A 12-hour timer queues update checks, and a
 * storyboard segue shows the update dialog.
 */
using System;
using System.Collections.Generic;

using AppKit;
using Foundation;
using HidSharp;
using DorteNo.Interface;
using System.Threading;
using System.Net.NetworkInformation;
using DorteNo.Logging;
using System.Linq;

namespace DorteNo
{
	public partial class ViewController : NSViewController, IEnvironmentManager
	{
		/// <summary>
		/// Keyed by DevicePath. Every access takes the lock, because device-list events, network
		/// events and the constructor all touch it.
		/// </summary>
		Dictionary<String, DeviceConnectionManager> devices;
		/// <summary>
		/// The previous scan; devices in it but missing from the new scan count as disconnected.
		/// </summary>
		List<HidDevice> lastDeviceScan;
		bool deviceConnected;
		/// <summary>
		/// 12 × 60 × 60 × 1000 = 43,200,000 ms.
		/// </summary>
		int autoUpdateTimerInterval = 12 * 60 * 60 * 1000; //12-hours
		Timer autoUpdateTimer;
		/// <summary>
		/// Static, so every instance shares it; it stops a second update modal from opening while
		/// one is shown.
		/// </summary>
		static bool notificationModalVisible;
		/// <summary>
		/// Set only on the first launch; ViewDidAppear uses it once and then clears it.
		/// </summary>
		bool notifyAutoStartScript;

		public ViewController (IntPtr handle) : base (handle)
		{
			//First-time logic
			if (!NSUserDefaults.StandardUserDefaults.BoolForKey ("FirstLaunchSuccess"))
			{
				NSUserDefaults.StandardUserDefaults.SetBool (true, "FirstLaunchSuccess");
				notifyAutoStartScript = true;
			}

			// Must be created before SetNetworkAvailability, which locks and iterates it.
			devices = new Dictionary<String, DeviceConnectionManager> ();

			//Network stuff
			SetNetworkAvailability (NetworkInterface.GetIsNetworkAvailable ());
			NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;

			AutoUpdate.Sender = this;
			AutoUpdate.SetLog (new TextLogger ());
			autoUpdateTimer = new Timer (AutoUpdateTimerEvent);
			// The first tick fires after 12 hours, then every 12 hours; no check runs at startup.
			autoUpdateTimer.Change (autoUpdateTimerInterval, autoUpdateTimerInterval);
		}

		HidDevice currentDevice;

		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();

			lblLink.Href = Settings.ProductSite;

			HidSharp.DeviceList list = HidSharp.DeviceList.Local;
			list.Changed += (sender, e) => DeviceListChanged (sender, e);
			list.GetHidDevices ();
		}

		public override NSObject RepresentedObject {
			get {
				return base.RepresentedObject;
			}
			set {
				base.RepresentedObject = value;
			}
		}

		public override void ViewDidAppear ()
		{
			base.ViewDidAppear ();

			// Cleared before the segue is queued, so the auto-start sheet opens only once.
			if (notifyAutoStartScript)
			{
				notifyAutoStartScript = false;
				InvokeOnMainThread (() => {
					PerformSegue ("AutoStartSegue", this);
				});
			}

			View.Window.StandardWindowButton (NSWindowButton.CloseButton).Hidden = true;
			if (!deviceConnected)
			{
				// With no device present, the window starts minimized; the close button is hidden
				// throughout.
				View.Window.Miniaturize (this);
			}
		}

		public override void PrepareForSegue (NSStoryboardSegue segue, NSObject sender)
		{
			base.PrepareForSegue (segue, sender);

			switch (segue.Identifier)
			{
				case "ModalSegue":
					var dialog = segue.DestinationController as ModalDialogController;
					// Accepting opens the download URL; both buttons dismiss the dialog and clear
					// the shared flag.
					dialog.DialogAccepted += (s, e) =>
					{
						DismissViewController (dialog);
						System.Diagnostics.Process.Start (AutoUpdate.DownloadUrl);
						notificationModalVisible = false;
					};
					dialog.DialogCanceled += (s, e) =>
					{
						DismissViewController (dialog);
						notificationModalVisible = false;
					};
					dialog.Presentor = this;
					break;
			}
		}

		public void LaunchUpdateModal ()
		{
			if (!notificationModalVisible)
			{
				// The flag is set before the segue is dispatched, so repeat calls do nothing while
				// the modal is up.
				notificationModalVisible = true;
				InvokeOnMainThread (() => {
					PerformSegue ("ModalSegue", this);
				});
			}
		}

		void DeviceListChanged (object sender, DeviceListChangedEventArgs e)
		{
			DeviceConnectionManager man = null;
			List<HidDevice> currList = HidSharp.DeviceList.Local.GetHidDevices (9357).ToList ();
			
			//Bypass startup glitch in the DeviceListChanged event firing on startup.
			if (lastDeviceScan == null)
			{
				lastDeviceScan = currList;
			}
			
			// A device that was in the previous scan but is not in the current one counts as
			// disconnected.
			List<HidDevice> disconnDevices = lastDeviceScan.Except (currList).ToList ();
			lastDeviceScan = currList;
			
			if (disconnDevices.Count > 0)
			{
				foreach (HidDevice hdev in disconnDevices)
				{
					lock (devices)
					{
						if (devices.TryGetValue (hdev.DevicePath, out man))
						{
							man.UsbDisconnect ();

							devices.Remove (hdev.DevicePath);
							
							if (currentDevice != null && currentDevice.DevicePath == hdev.DevicePath)
							{
								currentDevice = null;
							}

							// When the last manager is removed, the window is minimized again.
							if (devices.Count == 0)
							{
								deviceConnected = false;
								InvokeOnMainThread (() => 
								{
									View.Window.Miniaturize (this);
								});
							}
						}
					}
				}
			}

			// Only one device is active at a time; new devices are adopted only while there is no
			// current device.
			if (currentDevice == null)
			{
				foreach (HidDevice hdev in currList)
				{
					lock (devices)
					{
						//Find our new device
						if (!devices.TryGetValue(hdev.DevicePath, out man))
						{
							man = new DeviceConnectionManager (hdev.DevicePath, this, new TextLogger ());
							devices.Add(hdev.DevicePath, man);
							currentDevice = hdev;

							deviceConnected = true;
							InvokeOnMainThread (() => 
							{
								View.Window.Deminiaturize (this);
							});
						}
					}

					// Called outside the lock so a slow connect does not block the other
					// device-list handlers. Only the first new device is connected; managers
					// already held are connected already.
					if (currentDevice == hdev)
					{
						man.UsbConnect ();
						break;
					}
				}
			}
		}

		/// <summary>
		/// Maps the two flags to one of three status lines; serverConnected is ignored when USB is
		/// down.
		/// </summary>
		private void UpdateConnectionStatus (DeviceConnectionManager sender, bool usbConnected, bool serverConnected)
		{
			if (usbConnected)
			{
				if (serverConnected)
				{
					ShowMessage ("Communicating with server.");
				}
				else
				{
					ShowMessage ("Device connected, connecting to server.");
				}
			}
			else
			{
				ShowMessage ("Please connect a device.");
			}
		}

		private void ShowMessage (string message)
		{
			InvokeOnMainThread (() => 
			{
				lblAction.StringValue = message;
				lblCounter.StringValue = "";
                // A plain status message shows the progress bar as full.
                progCurrentProgress.DoubleValue = progCurrentProgress.MaxValue;
			});
		}

		private void UpdateProgress (DeviceConnectionManager sender, bool isUpload, int counter, int maximum, string message)
		{
			InvokeOnMainThread (() => 
			{
				// The action label changes only when a transfer starts at 0; the counter shows,
				// for example, "5/20".
				if (counter == 0)
				{
					lblAction.StringValue = message;
				}
				
				lblCounter.StringValue = string.Format ("{0}/{1}", counter, maximum);

				// The maximum is written only when it changes.
				if ((int)progCurrentProgress.MaxValue != maximum)
				{
					progCurrentProgress.MaxValue = maximum;
				}

				progCurrentProgress.DoubleValue = counter;
			});
		}

		private void StatusIdle (DeviceConnectionManager sender)
		{
			ShowMessage ("Sync complete – you can now disconnect your device.");
		}

		private void AutoUpdateTimerEvent (object state)
		{
			if (NetworkInterface.GetIsNetworkAvailable ())
			{
				// A check is skipped if the last one was less than 0.9 × 43,200,000 = 38,880,000
				// ms (10.8 hours) ago.
				if ((DateTime.Now - AutoUpdate.LastCheckedForUpdate).TotalMilliseconds >= (autoUpdateTimerInterval * .90))
				{
					PerformAutoUpdateCheck ();
				}
			}
		}

		private void PerformAutoUpdateCheck ()
		{
			// The check runs on the thread pool, keeping the network work off the timer callback.
			ThreadPool.QueueUserWorkItem (UpdateCheckWorker);
		}

		private void UpdateCheckWorker (object state)
		{
			AutoUpdate.Check ();
		}

		#region IEnvironmentManager
		public void ConnectionStatus (object sender, bool usbConnected, bool serverConnected)
		{
			// The as cast yields null when the sender is not a DeviceConnectionManager.
			UpdateConnectionStatus (sender as DeviceConnectionManager, usbConnected, serverConnected);
		}

		public void PostMessage (string title, string message)
		{
			var notification = new NSUserNotification { Title = title, InformativeText = message };
			NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification (notification);
		}

		public void UpdateProgressBar (object sender, bool isUpload, int bytesSent, int totalBytes, string displayMessage)
		{
			UpdateProgress (sender as DeviceConnectionManager, isUpload, bytesSent, totalBytes, displayMessage);
		}

		public void NotifyIdle (object sender)
		{
			StatusIdle (sender as DeviceConnectionManager);
		}

		public void NotifyVersionUpdate (object sender)
		{
			// A direct cast: a sender of any other type throws InvalidCastException.
			PostMessage (Settings.DeviceName, ((DeviceConnectionManager)sender).VersionInfo.ToString ());
		}

		/// <summary>
		/// Static, written only by SetNetworkAvailability; the instance property reads it.
		/// </summary>
		public static bool IsNetworkCurrentlyAvailable { get; private set; }

		public bool IsNetworkAvailable
		{
			get
			{
				return IsNetworkCurrentlyAvailable;
			}
		}

		void NetworkChange_NetworkAvailabilityChanged (object sender, NetworkAvailabilityEventArgs e)
		{
			SetNetworkAvailability (e.IsAvailable);
		}

		/// <summary>
		/// Stores the flag first, then pushes the change to every manager under the dictionary
		/// lock.
		/// </summary>
		void SetNetworkAvailability (bool isAvailable)
		{
			IsNetworkCurrentlyAvailable = isAvailable;
			lock (devices)
			{
				foreach (var man in devices.Values)
				{
					man.NetworkAvailabilityChanged (isAvailable);
				}
			}
		}
		#endregion
	}
}
