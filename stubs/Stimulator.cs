// Stand-in for the stimulation device at the far end of the serial port. It answers each
// PayloadType from its own state: identity, firmware, its clock, its settings, and the treatment
// records that START and STOP begin and end; PAUSE holds the running one until START again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SerialPortUtility
{
    public class Stimulator : SerialDevice
    {
        public class Record
        {
            public DateTime Start, End;
            public float fTargetCurrent, fFrequency, fPulseWidth, fDuration;
            public bool Paused;
        }

        // The keys that the device keeps from an initialize message (those with a Write_ payload).
        static readonly string[] Writable = { "iPatientID", "iDeviceSerialNum", "iTimestampDelay", "fVoltage", "fFrequency", "fPulseWidth", "fDuration", "fTargetCurrent", "iBurstMode" };

        public readonly Dictionary<string, double> Settings = new Dictionary<string, double>
        {
            ["iPatientID"] = 0, ["iDeviceSerialNum"] = 0, ["iTimestampDelay"] = 10, ["fVoltage"] = 3, ["fFrequency"] = 130,
            ["fPulseWidth"] = 100, ["fDuration"] = 40, ["fTargetCurrent"] = 0, ["iBurstMode"] = 0,
        };
        public int iFirmwareVersion = 20231102;
        public float fReadBatteryStatus = 96.5f;
        public readonly List<Record> Records = new List<Record>();
        public Record Running;
        int nextRecord;
        DateTime clockSetTo = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime clockSetAt = DateTime.UtcNow;

        public Stimulator()
        {
            Vendor = "1FC9";
            Product = "0083";
            SerialNumber = "STIM0001";
            PortName = "ttyACM0";
        }

        /// <summary>The device's clock: a 2000 date until a DateTime message sets it.</summary>
        public DateTime Clock => clockSetTo + (DateTime.UtcNow - clockSetAt);

        public override IEnumerable<string> Answer(string message)
        {
            JsonElement json = Parse(message);
            if (json.ValueKind != JsonValueKind.Object) { yield break; }
            int payload = json.GetProperty("PayloadType").GetInt32();
            switch (payload)
            {
                case 20:
                    yield return "{\"PayloadType\":20,\"sEarstimIdentifier\":\"EarStim\"}";
                    break;
                case 16:
                    yield return "{\"PayloadType\":16," + Tabbed("iFirmwareVersion", iFirmwareVersion) + "}";
                    break;
                case 3:
                    yield return "{\"PayloadType\":3,\"DateTime\":\"" + Stamp(Clock) + "\"}";
                    break;
                case 4:
                    clockSetTo = DateTime.Parse(json.GetProperty("DateTime").GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    clockSetAt = DateTime.UtcNow;
                    yield return "{\"PayloadType\":4,\"DateTime\":\"" + Stamp(Clock) + "\"}";
                    break;
                case 1:
                    yield return "{\"PayloadType\":1," + string.Concat(Settings.Select(s => Tabbed(s.Key, s.Value))) + "}";
                    break;
                case 0:
                    foreach (string key in Writable) { Settings[key] = json.GetProperty(key).GetDouble(); }
                    yield return "{\"PayloadType\":0," + Tabbed("iFirmwareVersion", iFirmwareVersion) + Tabbed("iDeviceSerialNum", Settings["iDeviceSerialNum"])
                        + Tabbed("fReadBatteryStatus", fReadBatteryStatus) + Tabbed("fVoltageSensed", Running == null ? 0 : Settings["fVoltage"])
                        + Tabbed("fCurrentSensed", Running == null ? 0 : Settings["fTargetCurrent"]) + "}";
                    break;
                case 21:
                    if (Running == null)
                    {
                        Running = new Record { Start = Clock, fTargetCurrent = (float)Settings["fTargetCurrent"], fFrequency = (float)Settings["fFrequency"],
                            fPulseWidth = (float)Settings["fPulseWidth"], fDuration = (float)Settings["fDuration"] };
                    }
                    Running.Paused = false;
                    yield return "{\"PayloadType\":21,\"Action\":\"STARTED\"}";
                    break;
                case 24:
                    if (Running != null) { Running.Paused = true; }
                    yield return "{\"PayloadType\":24,\"Action\":\"PAUSED\"}";
                    break;
                case 23:
                    if (Running != null)
                    {
                        Running.End = Clock;
                        Records.Add(Running);
                        Running = null;
                    }
                    yield return "{\"PayloadType\":23,\"Action\":\"STOPPED\"}";
                    break;
                case 22:
                    nextRecord = 0;
                    yield return "{\"PayloadType\":22,\"DateTimes\":[" + string.Join(",", Records.Select(r => "\"" + Stamp(r.Start) + "\"")) + "]}";
                    break;
                case 26:
                    if (nextRecord < Records.Count)
                    {
                        Record r = Records[nextRecord++];
                        yield return "{\"PayloadType\":26,\"dateTime\":\"" + Stamp(r.Start) + "\",\"fTreatmentDuration\":" + Number((r.End - r.Start).TotalMinutes)
                            + ",\"fTargetCurrent\":" + Number(r.fTargetCurrent) + ",\"fFrequency\":" + Number(r.fFrequency) + ",\"fPulseWidth\":" + Number(r.fPulseWidth) + "}";
                    }
                    else
                    {
                        yield return "{\"PayloadType\":26,\"Status\":\"DONE\"}";
                    }
                    break;
            }
        }

        static JsonElement Parse(string message)
        {
            try
            {
                return JsonDocument.Parse(message.Trim()).RootElement;
            }
            catch (JsonException)
            {
                return default;
            }
        }

        static string Stamp(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>The reply form that the app reads: "key": TAB value ,</summary>
        static string Tabbed(string key, double value) => "\"" + key + "\":\t" + Number(value) + ",";
    }
}
