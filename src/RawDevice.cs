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
        public int PortCount { get; set; }       // NodeInformation.Hub.PortCount
        public bool BusPowered { get; set; }     // NodeInformation.Hub.IsBusPowered
        public int HubType { get; set; }         // AdditionalInformation.Hub.Type
        public bool IsRoot { get; set; }         // Kind.RootHub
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
        public int Group { get; set; }           // ConnectionInformationEx: hub group index

        // NodeConnectionInformationExV2 — what the port itself can carry.
        public bool ProtocolsKnown { get; set; }
        public bool Usb110 { get; set; }
        public bool Usb200 { get; set; }
        public bool Usb300 { get; set; }         // descriptor supports USB 3.x

        // NodeConnectionInformationExV2 — what is actually attached.
        public bool PropsKnown { get; set; }
        public bool UserConnectable { get; set; }
        public bool TypeC { get; set; }
        public int  CompanionPort { get; set; }
        public string CompanionHubLink { get; set; }
        public int  Status { get; set; }         // NoDeviceConnected / DeviceConnected / DeviceEnumerating / DeviceFailedEnumeration
        public int  SpeedRaw { get; set; }       // usableUSBDeviceProps speed: 0 low, 1 full, 2 high, 3 super; -1 until read

        // Descriptor, read over the port's own control pipe for the port itself
        // (deviceDescSent = 0). This is what a device really is — its VID is the
        // maker. It still can't name a product: that needs a string descriptor.
        public bool IsHub { get; set; }          // deviceIsHub
        public ushort BcdUsb { get; set; }
        public ushort Vid { get; set; }
        public ushort Pid { get; set; }
        public byte DeviceClass { get; set; }
        public byte DeviceSubClass { get; set; }
        public byte DeviceProtocol { get; set; }
        public byte CurrentConfig { get; set; }  // currentConfigValue

        // NodeConnectionInformationExV2 — the device's ACTUAL speed capability,
        // from the same descriptor read. BcdUsb only says the device is USB 3; it
        // cannot say whether it talks at 5 or 10 Gbps — this bit is what separates them.
        public bool V2Known { get; set; }
        public bool OperatingSuperSpeed     { get; set; }   // operatingAtSuperSpeedOrHigher — running at USB 3.0
        public bool SuperSpeedCapable       { get; set; }   // superSpeedCapableOrHigher     — device is 5 Gbps-capable
        public bool OperatingSuperSpeedPlus { get; set; }   // operatingAtSuperSpeedPlusOrHigher
        public bool SuperSpeedPlusCapable   { get; set; }   // superSpeedPlusCapableOrHigher — device is 10 Gbps-capable

        // USB_DESCRIPTOR_REQUEST on the ROOT HUB — the one place the real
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
