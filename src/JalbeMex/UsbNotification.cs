using System;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HidSharp;
using System.Windows.Threading;
using ZalleRia;

namespace JalbeMex
{
    /// <summary>
    /// The purpose of this class is too boil down all the USB Arrival and Departure events down to
    /// something that is usable within a WPF Window.  The constraints are:
    /// 1) The Created and Deleted events, originate in a Worker Thread and only via a Dispatcher Invoke can
    /// interactions with the (parent) Window be done.
    /// 2) Any USB device can create and delete events for any number of reasons, including issues with a hub or cable
    /// connection.
    /// </summary>
    public static class UsbNotification
    {
        /// <summary>
        /// Ports in normal mode that have already been announced to the window. Entries are matched
        /// by DevicePath, so the same unit seen again is not announced twice.
        /// </summary>
        public static List<USBPortInfo> HIDPortsInUse = new List<USBPortInfo>();
        /// <summary>
        /// Result of the most recent normal-mode scan. It is replaced on every arrival or removal
        /// event, so it only reflects the last scan.
        /// </summary>
        public static List<USBPortInfo> HIDPortsAvail = new List<USBPortInfo>();

        /// <summary>
        /// Bootloader-mode ports already handed to RunBootloader. Kept apart from the normal-mode
        /// lists because the same unit shows up under a different PID in each mode.
        /// </summary>
        public static List<USBPortInfo> HIDBLPortsInUse = new List<USBPortInfo>();
        public static List<USBPortInfo> HIDBLPortsAvail = new List<USBPortInfo>();

        /// <summary>
        /// The IDs are stored as hex text with no prefix and are parsed with base 16 on each scan.
        /// A value that is not hex makes Convert.ToUInt16 throw inside the event handler.
        /// </summary>
        static public string ListenVID = ZalleRia.Properties.Settings.Default.ListenVID;
        static public string ListenPID = ZalleRia.Properties.Settings.Default.ListenPID;
        static public string ListenBLPID = ZalleRia.Properties.Settings.Default.ListenBLPID;

        static public string FirmwarePath = ZalleRia.Properties.Settings.Default.FirmwarePath;

        static ManagementEventWatcher wInsert = null, wRemove = null;
        public class USBPortInfo
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string DeviceID { get; set; }
            public string DevicePath { get; set; }
            public int VID { get; set; }
            public int PID { get; set; }

            /// <summary>
            /// Builds a fresh list on every call from what HidSharp sees right now. Entries from
            /// different calls are compared by DevicePath, never by reference.
            /// </summary>
            public static List<USBPortInfo> GetHIDAvailLRxPorts()
            {
                List<USBPortInfo> availPorts = new List<USBPortInfo>();
                HidDeviceLoader loader = new HidDeviceLoader();
                ushort hexVID = Convert.ToUInt16(ListenVID, 16);
                ushort hexPID = Convert.ToUInt16(ListenPID, 16);

                IEnumerable<HidDevice> myDevices = loader.GetDevices(hexVID, hexPID);
                foreach (HidDevice deviceDetails in myDevices)
                {
                    USBPortInfo thisPort = new USBPortInfo();
                    thisPort.Name = "Listen HID Unit";
                    thisPort.DevicePath = deviceDetails.DevicePath;
                    thisPort.Description = deviceDetails.ProductName;
                    thisPort.VID = deviceDetails.VendorID;
                    thisPort.PID = deviceDetails.ProductID;
                    availPorts.Add(thisPort);
                }
                return availPorts;
            }

            /// <summary>
            /// Same as GetHIDAvailLRxPorts, but uses the bootloader PID, so it finds units in
            /// firmware-update mode.
            /// </summary>
            public static List<USBPortInfo> GetHIDAvailBLPorts()
            {
                List<USBPortInfo> availPorts = new List<USBPortInfo>();
                HidDeviceLoader loader = new HidDeviceLoader();
                ushort hexVID = Convert.ToUInt16(ListenVID, 16);
                ushort hexBLPID = Convert.ToUInt16(ListenBLPID, 16);

                IEnumerable<HidDevice> myDevices = loader.GetDevices(hexVID, hexBLPID);
                foreach (HidDevice deviceDetails in myDevices)
                {
                    USBPortInfo thisPort = new USBPortInfo();
                    thisPort.Name = "Listen Bootloader";
                    thisPort.DevicePath = deviceDetails.DevicePath;
                    thisPort.Description = deviceDetails.ProductName;
                    thisPort.VID = deviceDetails.VendorID;
                    thisPort.PID = deviceDetails.ProductID;
                    availPorts.Add(thisPort);
                }
                return availPorts;
            }
        }

        public delegate void AttachCallbackType(USBPortInfo newPort);
        static AttachCallbackType AttachCB;
        static AttachCallbackType DetachCB;
        static ZalleRia.MainWindow parentWin;
        
        /// <summary>
        /// Set up removal first and arrival second. If a watcher fails to start, the error is only
        /// logged and the callbacks are still stored, so a failure here leaves that event silently
        /// unwatched.
        /// </summary>
        public static void AddUSBAttachHandlers(AttachCallbackType atCB, AttachCallbackType dtCB, ZalleRia.MainWindow _pWin)
        {
            parentWin = _pWin;
            ManagementScope scope = new ManagementScope("root\\CIMV2");
            scope.Options.EnablePrivileges = true;

            try
            {
                WqlEventQuery query;
                query = new WqlEventQuery();
                query.EventClassName = "__InstanceDeletionEvent";
                // WMI polls for these events every 500 ms, so a plug or unplug is reported up to
                // half a second late. A flaky cable can produce several events in a row.
                query.WithinInterval = new TimeSpan(0, 0, 0, 0, 500);
                // Win32_USBControllerDevice fires for every USB device, not only these units. The
                // handlers therefore rescan by VID and PID rather than trusting the event.
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice'";
                wRemove = new ManagementEventWatcher(scope, query);
                wRemove.EventArrived += (new EventArrivedEventHandler(USBRemoved));
                wRemove.Start();
            }
            catch (Exception e)
            {
                iDSPLog.WriteLine(e.Message);
                if (wRemove != null)
                    wRemove.Stop();
            }
            DetachCB = dtCB;

            try
            {
                WqlEventQuery query;
                query = new WqlEventQuery();
                query.EventClassName = "__InstanceCreationEvent";
                query.WithinInterval = new TimeSpan(0, 0, 0, 0, 500);
                query.Condition = @"TargetInstance ISA 'Win32_USBControllerDevice'";
                wInsert = new ManagementEventWatcher(scope, query);
                wInsert.EventArrived += (new EventArrivedEventHandler(USBAdded));
                wInsert.Start();
            }
            catch (Exception e)
            {
                iDSPLog.WriteLine(e.Message);
                if (wInsert != null)
                    wInsert.Stop();
            }
            AttachCB = atCB;
        }

        public static void StopEventWatchers()
        {
            // Does nothing unless both watchers exist, so a partial start-up leaves the watcher
            // that did start running.
            if (wInsert == null || wRemove == null)
                return;
            wInsert.Stop();
            wRemove.Stop();
            wInsert.Dispose();
            wRemove.Dispose();
        }

        /// <summary>
        /// Runs on a WMI worker thread. Anything that touches the window goes through the
        /// Dispatcher. Synchronized with USBRemoved, so one handler changes the port lists at a time.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void USBAdded(Object sender, EventArgs e)
        {
            HIDBLPortsAvail = new List<USBPortInfo>(USBPortInfo.GetHIDAvailBLPorts());
            USBPortInfo newBLPort = new USBPortInfo();
            if (HIDBLPortsAvail.Count > 0)
            {
                // With none in use, the first bootloader found is claimed. Only one bootloader is
                // handed over per event.
                if (HIDBLPortsInUse.Count == 0)
                {
                    newBLPort = HIDBLPortsAvail[0];
                    HIDBLPortsInUse.Add(newBLPort);
                    iDSPLog.WriteLine(String.Format("Bootload {0}-{1} was just attached ", newBLPort.Name, newBLPort.DevicePath));
                    // BeginInvoke queues the call and returns at once, so RunBootloader runs later
                    // on the UI thread after this handler has moved on.
                    parentWin.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        parentWin.RunBootloader(newBLPort);
                    }));
                }
                else
                {
                    // Ports present but not yet in use, by DevicePath: the new ones. A stale in-use
                    // entry of a port that is gone is not among them.
                    IEnumerable<USBPortInfo> newBLPorts = HIDBLPortsAvail.Where(x => !HIDBLPortsInUse.Any(x1 => x1.DevicePath == x.DevicePath));

                    if (newBLPorts.Count() > 0)
                    {
                        newBLPort = newBLPorts.First();
                        HIDBLPortsInUse.Add(newBLPort);
                        parentWin.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            parentWin.RunBootloader(newBLPort);
                        }));
                    }
                }
            }


            HIDPortsAvail = new List<USBPortInfo>(USBPortInfo.GetHIDAvailLRxPorts());
            // Returning here skips nothing, because the bootloader scan above has already run.
            if (HIDPortsAvail.Count == 0)
            {
                iDSPLog.WriteLine("No HID Ports available in USBAdded()");
                return;
            }
            USBPortInfo newPort = new USBPortInfo();
            if (HIDPortsInUse.Count == 0)
            {
                newPort = HIDPortsAvail[0];
                HIDPortsInUse.Add(newPort);
                iDSPLog.WriteLine(String.Format("{0}-{1} was just attached ", newPort.Name, newPort.DevicePath));
                // AttachCB is invoked on the UI thread with newPort as its only argument, which
                // matches the AttachCallbackType signature.
                parentWin.Dispatcher.BeginInvoke(DispatcherPriority.Normal, AttachCB, newPort);
            }
            else
            {
                IEnumerable<USBPortInfo> newPorts = HIDPortsAvail.Where(x => !HIDPortsInUse.Any(x1 => x1.DevicePath == x.DevicePath));

                if (newPorts.Count() > 0)
                {
                    newPort = newPorts.First();
                    HIDPortsInUse.Add(newPort);
                    parentWin.Dispatcher.BeginInvoke(DispatcherPriority.Normal, AttachCB, newPort);
                }
            }

        } //USBAdded

        /// <summary>
        /// Every USB removal triggers a full rescan of both modes. A unit switching from normal to
        /// bootloader mode shows up here as a normal-mode detach.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void USBRemoved(Object sender, EventArgs e)
        {
            // Here we scan for Bootload mode devices
            HIDBLPortsAvail = new List<USBPortInfo>(USBPortInfo.GetHIDAvailBLPorts());
            USBPortInfo deadBLPort = new USBPortInfo();
            // We shouldn't have more than 1 bootloader in use and so this should only ever find 0 or 1 ports.
            // Bootloaders in use that are gone, by DevicePath; one present but not yet claimed
            // is still attached and is not among them.
            IEnumerable<USBPortInfo> goneBLPorts = HIDBLPortsInUse.Where(x => !HIDBLPortsAvail.Any(x1 => x1.DevicePath == x.DevicePath));

            if (goneBLPorts.Count() > 0)
            {
                deadBLPort = goneBLPorts.First();
                // Remove matches by reference; the entry came from the in-use list itself.
                HIDBLPortsInUse.Remove(deadBLPort);
                parentWin.Dispatcher.BeginInvoke(new Action(() =>
                {
                    parentWin.RemoveBootloader(deadBLPort);
                }));
            }


            // OK, we need to do this again for the non-boot-loader (FW) mode
            HIDPortsAvail = new List<USBPortInfo>(USBPortInfo.GetHIDAvailLRxPorts());
            USBPortInfo deadPort = new USBPortInfo();
            // Taken as a list, since the loop below removes entries from HIDPortsInUse.
            IEnumerable<USBPortInfo> gonePorts = HIDPortsInUse.Where(x => !HIDPortsAvail.Any(x1 => x1.DevicePath == x.DevicePath)).ToList();

            // Every normal-mode port in use that is gone is detached, so several units unplugged
            // within one polling window are all reported. For example, 3 in use and 1 still present
            // gives 2 detaches.
            for (int index = 0; index < gonePorts.Count(); index++)
            {
                deadPort = gonePorts.ElementAt(index);
                HIDPortsInUse.RemoveAll(n => n.DevicePath == deadPort.DevicePath);
                // Send is the highest dispatcher priority, so detaches jump ahead of queued attach
                // calls.
                parentWin.Dispatcher.BeginInvoke(DispatcherPriority.Send, DetachCB, deadPort);
                iDSPLog.WriteLine(deadPort.Name + " was just Detached as 1 of " + gonePorts.Count().ToString());
            } //for
        } //USBRemoved
    } //class UsbNotification
} //namespace JalbeMex
