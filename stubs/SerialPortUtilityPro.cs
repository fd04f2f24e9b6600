// Stand-in for the SerialPortUtilityPro asset: lists the attached devices, opens one, writes to it,
// and hands each line that the device answers to the wired handler, one line a frame in its Update.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SerialPortUtility
{
    public class SerialPortUtilityPro : MonoBehaviour
    {
        public enum OpenSystem { USB }

        public class DeviceInfo
        {
            public string Vendor, Product, SerialNumber, PortName;
        }

        public OpenSystem OpenMethod;
        public int SerialPortHandle = -1;
        public bool Flag_DeviceDisconnected;
        /// <summary>The method the scene wires to the port's read-complete event.</summary>
        public Action<object> ReadCompleteString;

        static int nextHandle = 1;
        SerialDevice device;
        readonly Queue<string> replies = new Queue<string>();

        public static DeviceInfo[] GetConnectedDeviceList(OpenSystem method) =>
            SerialDevice.Attached.Select(d => new DeviceInfo { Vendor = d.Vendor, Product = d.Product, SerialNumber = d.SerialNumber, PortName = d.PortName }).ToArray();

        public bool OpenDevice(string vendor, string product, string serialNumber)
        {
            Close();
            device = SerialDevice.Attached.FirstOrDefault(d => d.Vendor == vendor && d.Product == product && d.SerialNumber == serialNumber);
            if (device == null || device.Busy) { device = null; return false; }
            SerialPortHandle = nextHandle++;
            return true;
        }

        public void Write(string data)
        {
            if (device == null) { return; }
            foreach (string line in device.Answer(data)) { replies.Enqueue(line); }
        }

        public void WriteCRLF(string data) { Write(data + "\r\n"); }

        public void WriteJSON(object data) { Write(JsonUtility.ToJson(data)); }

        public void Close()
        {
            device = null;
            SerialPortHandle = -1;
            replies.Clear();
        }

        void Update()
        {
            if (device == null) { return; }
            if (!SerialDevice.Attached.Contains(device))
            {
                Close();
                Flag_DeviceDisconnected = true;
                return;
            }
            if (replies.Count > 0) { ReadCompleteString(replies.Dequeue()); }
        }
    }
}
