// Job 16: the public helpers of SPUPTestScriptSimple.
using System;
using Xunit;

public class HelperTests : SceneTest
{
    [Fact]
    public void SaveToJSONStringWritesTheDeviceSettingsInOrder()
    {
        Load();
        Script.CurrentDevice.fDuration = 12.5f;
        Script.CurrentDevice.PayloadType = SPUPTestScriptSimple.DataType.Write_DeviceSettingValue;
        string json = Script.SaveToJSONString();
        // PayloadType is written as its number, 2 for Write_DeviceSettingValue, ahead of the other
        // fields, and the unset firmware version is written as 0.
        Assert.StartsWith("{\"PayloadType\":2,\"iFirmwareVersion\":0,", json);
        Assert.Contains("\"fDuration\":12.5,", json);
    }

    [Fact]
    public void TextFollowingReturnsWhatFollowsTheFirstMatchOrNull()
    {
        // Only the first match counts: the result is what follows it, empty if nothing follows,
        // and null when the text has no match or is empty.
        Assert.Equal("b=c", SPUPTestScriptSimple.TextFollowing("a=b=c", "="));
        Assert.Equal("", SPUPTestScriptSimple.TextFollowing("a=", "="));
        Assert.Null(SPUPTestScriptSimple.TextFollowing("abc", "="));
        Assert.Null(SPUPTestScriptSimple.TextFollowing("", "="));
    }

    /// <summary>
    /// Feeds reply through ReadCompleteString as the port would, in the firmware-waiting sequence
    /// state, then reads key from it.
    /// </summary>
    string ValueFromReply(string reply, string key)
    {
        Script.Sequence = (int)SPUPTestScriptSimple.SequenceOfEvents.DEVICE_WAIT_FOR_FIRMWARE;
        Script.ReadCompleteString(reply);
        return Script.GetValueFromJSON(key);
    }

    [Fact]
    public void GetValueFromJSONReadsTheTabbedValueAfterTheKey()
    {
        Load();
        Assert.Equal("42", ValueFromReply("{\"a\":\t1,\"iDeviceSerialNum\":\t42,\"b\":\t3,}", "iDeviceSerialNum"));
        // Only the form "key": TAB value, counts, which is the form Stimulator.Tabbed writes. A
        // missing key, a reply without its opening brace, or a value without the tab gives an
        // empty string.
        Assert.Equal("", ValueFromReply("{\"a\":\t1,}", "iDeviceSerialNum"));
        Assert.Equal("", ValueFromReply("iDeviceSerialNum\":\t42,", "iDeviceSerialNum"));
        Assert.Equal("", ValueFromReply("{\"iDeviceSerialNum\":42,}", "iDeviceSerialNum"));
    }

    [Fact]
    public void StringConversionKeepsTheLeadingNumberOfItsArgument()
    {
        Load();
        // Keeps spaces, sign and digits up to the first other character, including the trailing
        // space in 12 AB.
        Assert.Equal("   -10", Script.StringConversion("   -10FFXXX"));
        Assert.Equal("-7", Script.StringConversion("-7x"));
        Assert.Equal("12 ", Script.StringConversion("12 AB"));
    }

    [Fact]
    public void LogConnectedDeviceListLogsEveryAttachedDevice()
    {
        Load();
        SerialPortUtility.SerialDevice.Attached.Add(new SerialPortUtility.SerialDevice());
        Seconds(0.1f);
        Type("SPUPTestScriptSimple.LogConnectedDeviceList");
        Assert.Contains("VendorID:1FC9 DeviceName:STIM0001 Port:ttyACM0", LogText);
        Assert.Contains("VendorID:0403 DeviceName:SILENT01 Port:ttyUSB1", LogText);
    }

    [Fact]
    public void GetDateAsksTheDeviceForItsClock()
    {
        LoadReady();
        Type("SPUPTestScriptSimple.GET_DATE");
        Seconds(0.1f);
        // The Stimulator's clock stays at its fixed start value until a DateTime message sets it,
        // so seeing the current year shows LoadReady set it.
        Assert.Contains("ReadCompleteString() {\"PayloadType\":3,\"DateTime\":\"" + DateTime.UtcNow.Year, LogText);
    }
}
