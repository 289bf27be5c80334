// Stands in for the maker's flash programming library: the reader of the device list (Devices.xml).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using CaltaTor.FlashProgrammer.DataType;

namespace CaltaTor.FlashProgrammer.FileFormat
{
    public sealed class DeviceListFile
    {
        private XElement[] devices = Array.Empty<XElement>();

        /// <summary>Reads the list; false when the file is missing or malformed.</summary>
        public bool LoadFile(string fileName)
        {
            try
            {
                devices = XDocument.Load(fileName).Root!.Elements("Device").ToArray();
                return true;
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is XmlException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        public IEnumerable<(string deviceName, string deviceCode)> GetDeviceList(bool sort)
        {
            var list = devices.Select(s => ((string)s.Attribute("Name")!, (string)s.Attribute("Code")!));
            return sort ? list.OrderBy(s => s.Item1, StringComparer.OrdinalIgnoreCase).ToArray() : list.ToArray();
        }

        /// <summary>The code of the named device, or "" when it is not in the list.</summary>
        public string FindDevice(string deviceName) =>
            GetDeviceList(false).FirstOrDefault(s => string.Equals(s.deviceName, deviceName, StringComparison.OrdinalIgnoreCase)).deviceCode ?? "";

        public DeviceType GetDeviceType(string deviceCode) => DeviceType.FromName((string)Device(deviceCode).Attribute("Type")!);

        public IEnumerable<KeyValuePair<CommType, InterfaceType[]>> GetToolList(string deviceCode) =>
            Device(deviceCode).Elements("Tool").Select(s => new KeyValuePair<CommType, InterfaceType[]>(
                Enum.Parse<CommType>((string)s.Attribute("Type")!),
                s.Elements("Interface").Select(i => Enum.Parse<InterfaceType>(i.Value)).ToArray())).ToArray();

        public IEnumerable<InterfaceType> GetInterfaceList(string deviceCode, CommType tool) =>
            GetToolList(deviceCode).Where(s => s.Key == tool).SelectMany(s => s.Value);

        public ModeEntryType GetEntryType(string deviceCode) => Enum.Parse<ModeEntryType>((string)Device(deviceCode).Attribute("Entry")!);

        private XElement Device(string deviceCode) =>
            devices.First(s => string.Equals((string?)s.Attribute("Code"), deviceCode, StringComparison.OrdinalIgnoreCase));
    }
}
