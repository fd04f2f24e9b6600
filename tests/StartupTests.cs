// Jobs 1 and 2: start-up, the device search and the handshake.
using System;
using System.IO;
using System.Linq;
using SerialPortUtility;
using Xunit;

/// <summary>
/// Tests for start-up, the device search and the handshake. Each test calls Load itself, drives
/// scene time with Seconds or RunUntil, and then checks the UI labels on Script, the stimulator on
/// Scene and the text in LogText.
/// </summary>
public class StartupTests : SceneTest
{
    [Fact]
    public void StartUpShowsNoDevicesHidesTheContainersAndLogsTheInitializeJson()
    {
        // Console output is captured because the JSON checked below is written to standard output,
        // not to LogText. The previous writer is kept so the finally block can put it back.
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // Restoring in finally means a throwing Load can't leave later tests writing into this
        // StringWriter.
        try
        {
            Load();
            // Only 0.1 s of scene time runs, so the checks see the state right after start-up
            // rather than after a search round.
            Seconds(0.1f);
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Equal("No devices connected", Script.Text_Status.text);
        // All six content containers must be hidden while only the connect-device view is active.
        Assert.All(new[] { Script.VariableInputs_Container, Script.MeasuredData_Container, Script.Stimulation_Container,
            Script.SelectionScreen_Container, Script.Camera_Container, Script.PhysicianProgramContainer }, c => Assert.False(c.activeSelf));
        Assert.True(Script.ConnectDevice.activeSelf);
        // Only the opening of the payload is matched, so fields after iFirmwareVersion can change
        // without failing this check.
        Assert.Contains("{\"PayloadType\":0,\"iFirmwareVersion\":0,", output.ToString());
        Assert.Contains("LogFileManager: Start()", LogText);
        Assert.Contains("SPUPTestScriptSimple: Start()", LogText);
    }

    [Fact]
    public void HandshakeReachesDeviceReadyWithTheDeviceLabelsAndSetsItsClockToUtc()
    {
        // Away from UTC, so that a local time sent as UTC would set the device's clock wrong.
        string zone = Environment.GetEnvironmentVariable("TZ");
        // TZ is saved first so the finally block can restore it. If TZ was unset, the saved value
        // is null and SetEnvironmentVariable with null removes the variable again.
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        // ClearCachedData makes TimeZoneInfo.Local read the new TZ. It is cleared again in finally
        // so later tests are back on the host's zone.
        TimeZoneInfo.ClearCachedData();
        try
        {
            Load();
            // Both values are set before the handshake so the labels can be traced to them:
            // 20240517 must show as "20240517" and 42.5f as "42.5%".
            Scene.Stimulator.iFirmwareVersion = 20240517;
            Scene.Stimulator.fReadBatteryStatus = 42.5f;
            // The clock starts in year 2000, so finding it near the current time afterwards shows
            // that the handshake wrote it.
            Assert.Equal(2000, Scene.Stimulator.Clock.Year);
            RunUntil(() => Script.Flag_DeviceReady);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
        Assert.Equal("EarStim Device Connected", Script.Text_Status.text);
        Assert.Equal("EarStim Device Ready", Script.Text_Status2.text);
        Assert.Equal("20240517", Script.Text_FirmwareVersion.text);
        Assert.Equal("0", Script.Text_Serial.text);
        Assert.Equal("42.5%", Script.Text_BatteryStatus.text);
        Assert.Equal("0 v", Script.Text_OutputVoltage.text);
        Assert.Equal("0 ma", Script.Text_Current.text);
        // The window is one minute either side of UtcNow. A New York local time sent as UTC would
        // be hours off and fall outside it.
        Assert.InRange(Scene.Stimulator.Clock, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
    }

    [Fact]
    public void SearchCyclesPastABusyAndASilentPortToTheStimulator()
    {
        Load();
        // Each Insert at index 0 goes ahead of the earlier ones, so the busy device ends up first
        // and the default SerialDevice second, both ahead of the stimulator.
        SerialDevice.Attached.Insert(0, new SerialDevice());
        SerialDevice.Attached.Insert(0, new SerialDevice { SerialNumber = "BUSY01", PortName = "ttyUSB0", Busy = true });
        RunUntil(() => Script.Flag_DeviceReady);
        string log = LogText;
        Assert.Contains("DeviceNotFound()", log);
        // The busy port must be passed over without any read being logged for ttyUSB0.
        Assert.DoesNotContain("Reading Port: ttyUSB0", log);
        // The first logged read of ttyUSB1 must come before the first read of ttyACM0.
        Assert.True(log.IndexOf("Reading Port: ttyUSB1") < log.IndexOf("Reading Port: ttyACM0"));
    }

    [Fact]
    public void NoDeviceGivesNoDevicesFoundAndTheSearchRepeatsUntilOneIsPlugged()
    {
        Load();
        // With the attached list empty, the search has nothing to find.
        SerialDevice.Attached.Clear();
        RunUntil(() => Script.Text_Status3.text == "No Devices found");
        Seconds(3);
        // Three more seconds let the search run again. Splitting on "NoDevicesFound()" gives more
        // than two pieces only when it was logged at least twice.
        Assert.True(LogText.Split("NoDevicesFound()").Length > 2);
        // A device added while the search repeats must be found by a later round and reach
        // DeviceReady.
        SerialDevice.Attached.Add(Scene.Stimulator);
        RunUntil(() => Script.Flag_DeviceReady);
    }
}
