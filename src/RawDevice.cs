using System;
using System.Collections.Generic;
using System.Management;

namespace LanmeLio.UsbAnalyzer {
    // Raw capability records, filled from what the hub driver reports for each
    // hub and port before anything is interpreted.
    internal sealed class RawHub {
        public uint DevInst { get; set; }
        public string Link { get; set; }
        public bool Opened { get; set; }
        public int PortCount { get; set; }       // USB_HUB_DESCRIPTOR.bNumberOfPorts
        public bool BusPowered { get; set; }     // USB_HUB_INFORMATION.HubIsBusPowered
        public int HubType { get; set; }         // USB_HUB_INFORMATION_EX.HubType
        public bool IsRoot { get; set; }         // its parent node is not a hub
        public List<RawPort> Ports { get; private set; }
        public RawPort Upstream { get; set; }
        public RawHub() { Ports = new List<RawPort>(); }
    }

    internal sealed class RawPort {
        /// <summary>
        /// MaxPowerUnits and SpeedRaw start at -1 because 0 is a real reading for both: a SpeedRaw
        /// of 0 means low speed. A negative value is how later code tells "never read" apart from a
        /// reading.
        /// </summary>
        public RawPort() { Interfaces = new List<byte[]>(); MaxPowerUnits = -1; SpeedRaw = -1; }
        public RawHub Hub { get; set; }
        public int Number { get; set; }
        public int Group { get; set; }           // the socket it pairs into: its first-read port's index

        // USB_NODE_CONNECTION_INFORMATION_EX_V2.SupportedUsbProtocols — what the port itself can carry.
        public bool ProtocolsKnown { get; set; }
        public bool Usb110 { get; set; }
        public bool Usb200 { get; set; }
        public bool Usb300 { get; set; }         // the port supports USB 3.x

        // USB_PORT_CONNECTOR_PROPERTIES, then USB_NODE_CONNECTION_INFORMATION_EX — the
        // socket, and what is actually attached.
        public bool PropsKnown { get; set; }
        public bool UserConnectable { get; set; }
        public bool TypeC { get; set; }
        public int  CompanionPort { get; set; }
        public string CompanionHubLink { get; set; }
        public int  Status { get; set; }         // NoDeviceConnected / DeviceConnected / DeviceEnumerating / DeviceFailedEnumeration
        public int  SpeedRaw { get; set; }       // Speed: 0 low, 1 full, 2 high, 3 super; -1 until read

        // The device descriptor, from USB_NODE_CONNECTION_INFORMATION_EX. This is what a
        // device really is — its VID is the maker. It still can't name a product: that
        // needs a string descriptor.
        public bool IsHub { get; set; }          // DeviceIsHub
        public ushort BcdUsb { get; set; }
        public ushort Vid { get; set; }
        public ushort Pid { get; set; }
        public byte DeviceClass { get; set; }
        public byte DeviceSubClass { get; set; }
        public byte DeviceProtocol { get; set; }
        public byte CurrentConfig { get; set; }  // CurrentConfigurationValue

        // USB_NODE_CONNECTION_INFORMATION_EX_V2.Flags — the device's ACTUAL speed capability,
        // from the same descriptor read. BcdUsb only says the device is USB 3; it
        // cannot say whether it talks at 5 or 10 Gbps — this bit is what separates them.
        public bool V2Known { get; set; }
        public bool OperatingSuperSpeed     { get; set; }   // DeviceIsOperatingAtSuperSpeedOrHigher — running at USB 3.0
        public bool SuperSpeedCapable       { get; set; }   // DeviceIsSuperSpeedCapableOrHigher     — device is 5 Gbps-capable
        public bool OperatingSuperSpeedPlus { get; set; }   // DeviceIsOperatingAtSuperSpeedPlusOrHigher
        public bool SuperSpeedPlusCapable   { get; set; }   // DeviceIsSuperSpeedPlusCapableOrHigher — device is 10 Gbps-capable

        // USB_DESCRIPTOR_REQUEST through the port's hub — the one place the real
        // configuration descriptor is reachable.
        public bool ConfigKnown { get; set; }
        public int  MaxPowerUnits { get; set; }                 // bMaxPower × 2 mA; -1 until read
        public bool SelfPowered { get; set; }                   // bmAttributes bit 6
        public List<byte[]> Interfaces { get; private set; }    // bInterfaceClass, as reported — never derived

        public uint DevInst { get; set; }        // the attached device, once SetupDi gives us one
        public RawHub ChildHub { get; set; }     // the hub attached here, or null

        // Set in the same pass that read this port's hub: a DevInst resolved a
        // scan later can belong to a sibling on the very same hub.
        public bool   InfoKnown        { get; set; }

        /// <summary>
        /// Only status 0 means an empty port. Every other value counts as a device, including one
        /// still enumerating or one that failed enumeration.
        /// </summary>
        public bool HasDevice { get { return Status != 0; } }

        /// <summary>
        /// The V2 operating bits are checked before SpeedRaw because SpeedRaw stops at 3 (super)
        /// and cannot express 10 Gbps. The SuperPlus bit is tested first so that a port running at
        /// SuperSpeed+ is never reported as plain Super.
        /// </summary>
        public UsbSpeed Speed {
            get {
                if (OperatingSuperSpeedPlus) return UsbSpeed.SuperPlus;
                if (OperatingSuperSpeed) return UsbSpeed.Super;
                // SpeedRaw is cast straight onto UsbSpeed, so UsbSpeed's low, full, high and super
                // members must keep the values 0 to 3. For example, SpeedRaw 2 with no operating
                // bit gives High, while -1 (unread) or 7 gives Unknown.
                if (SpeedRaw >= 0 && SpeedRaw <= 3) return (UsbSpeed)SpeedRaw;
                return UsbSpeed.Unknown;
            }
        }
    }
}
