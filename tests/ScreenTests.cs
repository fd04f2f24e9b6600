// Jobs 3 to 7: navigation, patient ID, history by ID, settings, the manufacturing app.
using System.IO;
using System.Reflection;
using UnityEngine;
using Xunit;

public class ScreenTests : SceneTest
{
    [Fact]
    public void NavigationSetsTheScreenAndItsContainers()
    {
        LoadReady();
        Type("SPUPTestScriptSimple.ClickedToEnableSelectionScreen");
        // The screen numbers are 2 for selection, 4 for patient history and 3 for the physician
        // program.
        Assert.Equal(2, Script.CurrentlyDisplayingScreen);
        Type("SPUPTestScriptSimple.ClickedPatientButton");
        Assert.All(new[] { Script.PatientID_Container, Script.VariableInputs_Container, Script.MeasuredData_Container,
            Script.Stimulation_Container, Script.Camera_Container }, c => Assert.True(c.activeSelf));
        Type("SPUPTestScriptSimple.ShowPatientHistory");
        Assert.Equal(4, Script.CurrentlyDisplayingScreen);
        Assert.False(Script.PatientID_Container.activeSelf);
        Type("SPUPTestScriptSimple.ShowPhysicianProgram");
        Assert.Equal(3, Script.CurrentlyDisplayingScreen);
        Assert.True(Script.PatientID_Container.activeSelf);
        // With a device attached, the connect prompt stays hidden.
        Assert.False(Script.ConnectDevice.activeSelf);
        Type("SPUPTestScriptSimple.ClickedBackButton");
        Assert.All(new[] { Script.PatientID_Container, Script.DatePickerContainer, Script.PhysicianProgramContainer,
            Script.PatientHistoryContainer }, c => Assert.False(c.activeSelf));
    }

    [Fact]
    public void PatientButtonAndPhysicianProgramWithoutADeviceClearTheEntryAndHideTheContainers()
    {
        Load();
        // Clearing after Load leaves the scripts with no attached device.
        SerialPortUtility.SerialDevice.Attached.Clear();
        Seconds(0.1f);
        // Set directly, so no change events fire; the click itself must clear the entry.
        Script.InputField_PatientID.text = "12-345";
        Type("SPUPTestScriptSimple.ClickedPatientButton");
        Assert.True(Script.PatientID_PatientHistory.activeSelf);
        Assert.Equal("", Script.InputField_PatientID.text);
        Assert.All(new[] { Script.PatientID_Container, Script.VariableInputs_Container, Script.Stimulation_Container,
            Script.go_Text_Button_Start }, c => Assert.False(c.activeSelf));
        Type("SPUPTestScriptSimple.ShowPhysicianProgram");
        // Without a device, the connect prompt shows and the setting inputs stay hidden.
        Assert.True(Script.ConnectDevice.activeSelf);
        Assert.True(Script.PatientID_Container.activeSelf);
        Assert.False(Script.VariableInputs_Container.activeSelf);
    }

    [Fact]
    public void PatientIdIsFormattedFillsTheDefaultsAndLoadsThePhoto()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Root, "PersistentData", "PatientData", "12-345")).FullName;
        // The photo sits in PatientData under the formatted ID as Photo_ID.jpg; its 64x48 size
        // tells it apart from the 640x480 sprite that Create puts in.
        File.WriteAllBytes(Path.Combine(folder, "Photo_12-345.jpg"), new Texture2D(64, 48).EncodeToJPG());
        LoadReadyWithPatient();
        Assert.Equal("12-345", Script.InputField_PatientID.text);
        // The dash is only in the display; the device holds 12345.
        Assert.Equal(12345, Script.CurrentDevice.iPatientID);
        // These defaults equal the Stimulator's initial settings of 0, 130, 100 and 40, with the
        // current shown to one decimal.
        Assert.Equal(("0.0", "130", "100", "40"), (Field("fTargetCurrent"), Field("fFrequency"), Field("fPulseWidth"), Field("fDuration")));
        Assert.True(Scene.Buttons.ImageOfPatient640x480.activeSelf);
        Texture2D photo = Scene.Buttons.drawImage640x480.sprite.texture;
        Assert.Equal((64, 48), (photo.width, photo.height));
        Assert.False(Script.Flag_FlashingPatientIdFrame);
        Assert.False(Script.PatientIdFrameFlashing.activeSelf);
    }

    [Fact]
    public void PatientWithoutPhotoHidesTheImageAndAnEmptyEntryUnselectsThePatient()
    {
        LoadReady();
        Type("SPUPTestScriptSimple.ShowPhysicianProgram");
        Type("type iPatientID 999");
        // A short ID is padded to five digits before the dash is inserted.
        Assert.Equal("00-999", Script.InputField_PatientID.text);
        Assert.False(Scene.Buttons.ImageOfPatient640x480.activeSelf);
        // An empty entry shows the last number unformatted and clears the private selection flag,
        // which is read through reflection.
        Type("type iPatientID");
        Assert.Equal("999", Script.InputField_PatientID.text);
        FieldInfo selected = typeof(SPUPTestScriptSimple).GetField("Flag_PatientID_Selected", BindingFlags.Instance | BindingFlags.NonPublic);
        Assert.False((bool)selected.GetValue(Script));
    }

    [Fact]
    public void HistoryByIdHidesTheStartupScreenAndTabsAndShowsTheHistoryGroup()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Root, "PersistentData", "PatientData", "12-345")).FullName;
        File.WriteAllBytes(Path.Combine(folder, "Photo_12-345.jpg"), new Texture2D(64, 48).EncodeToJPG());
        LoadReady();
        Type("type iPatientID_ViewPatientHistory 12345");
        // This field keeps the plain number, while LogFileManager records the formatted ID.
        Assert.Equal(12345, Script.iPatientID_ViewPatientHistory);
        Assert.Equal("12-345", LogFileManager.sCurrentlySelectedPatientID);
        Assert.False(Script.StartupScreen.activeSelf);
        Assert.False(Script.TabArea.activeSelf);
        Assert.True(Scene.Buttons.GroupHistory.activeSelf);
        Assert.False(Scene.Buttons.GroupDevice.activeSelf);
        Texture2D photo = Scene.Buttons.drawImage640x480b.sprite.texture;
        Assert.Equal((64, 48), (photo.width, photo.height));
    }

    [Fact]
    public void TypedSettingsAreStoredAndShownAndAnEmptyEntryKeepsThem()
    {
        LoadReadyWithPatient();
        Type("type fTargetCurrent 12");
        Type("type fFrequency 120");
        Type("type fPulseWidth 90");
        Type("type fDuration 30");
        SPUPTestScriptSimple.DeviceSettingValues device = Script.CurrentDevice;
        // 12 is stored as 10, the current's upper limit, and shown as 10.0.
        Assert.Equal((10f, 120f, 90f, 30f), (device.fTargetCurrent, device.fFrequency, device.fPulseWidth, device.fDuration));
        Assert.Equal("10.0", Field("fTargetCurrent"));
        Type("type fDuration");
        Type("type fFrequency");
        // Empty entries keep the stored values and show them again.
        Assert.Equal((30f, "30", "120"), (device.fDuration, Field("fDuration"), Field("fFrequency")));
    }

    [Fact]
    public void ButtonUpAndDownStepByAHalfBelowTwoAndATenthFromTwoWithin0To10()
    {
        LoadReadyWithPatient();
        Type("SPUPTestScriptSimple.ButtonDown fTargetCurrent");
        // Down at 0 stays at 0.
        Assert.Equal(0f, Script.CurrentDevice.fTargetCurrent);
        for (int i = 0; i < 5; i++) { Type("SPUPTestScriptSimple.ButtonUp fTargetCurrent"); }
        // Five ups go 0.5, 1.0, 1.5 and 2.0 by halves, then 2.1 by a tenth.
        Assert.Equal((2.1f, "2.1"), (Script.CurrentDevice.fTargetCurrent, Field("fTargetCurrent")));
        Type("SPUPTestScriptSimple.ButtonDown fTargetCurrent");
        Type("SPUPTestScriptSimple.ButtonDown fTargetCurrent");
        // Down from 2.1 goes by a tenth to 2.0, then by a half to 1.5.
        Assert.Equal(1.5f, Script.CurrentDevice.fTargetCurrent);
        Type("type fTargetCurrent 9.95");
        Type("SPUPTestScriptSimple.ButtonUp fTargetCurrent");
        // 9.95 plus a tenth stops at 10.
        Assert.Equal(10f, Script.CurrentDevice.fTargetCurrent);
    }

    [Fact]
    public void BurstModeTurnsOnAndOff()
    {
        LoadReadyWithPatient();
        Type("SPUPTestScriptSimple.ButtonBurstOff_Clicked");
        // Burst off sets burst mode to 1 and swaps the two buttons; burst on sets it back to 0.
        Assert.Equal((1, true, false), (Script.CurrentDevice.iBurstMode, Script.ButtonBurstOn.activeSelf, Script.ButtonBurstOff.activeSelf));
        Type("SPUPTestScriptSimple.ButtonBurstOn_Clicked");
        Assert.Equal((0, false, true), (Script.CurrentDevice.iBurstMode, Script.ButtonBurstOn.activeSelf, Script.ButtonBurstOff.activeSelf));
    }

    /// <summary>
    /// Steps 120 frames and is true only when the serial frame was seen both shown and hidden, so a
    /// frame left on, or left off, gives false.
    /// </summary>
    bool FrameFlashes()
    {
        bool on = false, off = false;
        for (int i = 0; i < 120; i++)
        {
            Engine.Step(FrameStep);
            on |= Script.SerialNumberFlashingFrame.activeSelf;
            off |= !Script.SerialNumberFlashingFrame.activeSelf;
        }
        return on && off;
    }

    [Fact]
    public void ManufacturingSerialFrameFlashesUntilASerialIsEntered()
    {
        LoadReady(manufacturing: true);
        Assert.True(Script.Flag_IsManufacturingApp);
        Assert.True(FrameFlashes());
        Type("type iDeviceSerialNum 4321");
        Assert.Equal(4321, Script.CurrentDevice.iDeviceSerialNum);
        // Once a serial is entered, the frame stops flashing and stays hidden, and the start,
        // pause and stop labels show.
        Assert.False(FrameFlashes());
        Assert.False(Script.SerialNumberFlashingFrame.activeSelf);
        Assert.True(Script.go_Text_Button_Start.activeSelf && Script.go_Text_Button_Pause.activeSelf && Script.go_Text_Button_Stop.activeSelf);
    }

    [Fact]
    public void ManufacturingEmptySerialChangesNothingAndMinusStopsAtZero()
    {
        LoadReady(manufacturing: true);
        Script.CurrentDevice.iDeviceSerialNum = 7;
        // A serial set directly plus an empty entry still counts as no entry: the value stays 7,
        // the start label stays hidden and the frame keeps flashing.
        Type("type iDeviceSerialNum");
        Assert.Equal(7, Script.CurrentDevice.iDeviceSerialNum);
        Assert.False(Script.go_Text_Button_Start.activeSelf);
        Assert.True(FrameFlashes());
        Type("type iDeviceSerialNum 0");
        // Down at 0 leaves the serial at 0, and the field shows 0.
        Type("SPUPTestScriptSimple.ButtonDown iDeviceSerialNum");
        Assert.Equal((0, "0"), (Script.CurrentDevice.iDeviceSerialNum, Field("iDeviceSerialNum")));
    }
}
