// Jobs 8, 9 and 10: treatments, reading the device's records, unplugging the device.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests for treatments on a ready device with a patient entered. Commands are sent by name through
/// Type, and the stimulator's Running and Records show what the device did.
/// </summary>
public class TreatmentTests : SceneTest
{
    /// <summary>
    /// Several tests wait until Script.Sequence equals this value, after reading treatment
    /// datetimes or after reconnecting.
    /// </summary>
    const int ReadMeasuredData = (int)SPUPTestScriptSimple.SequenceOfEvents.DEVICE_READ_MEASURED_DATA;

    /// <summary>
    /// Each call runs one second of treatment, stops it, and waits for the running flag to fall, so
    /// it adds one finished session.
    /// </summary>
    void StartAndStop()
    {
        Type("SPUPTestScriptSimple.Sequence_DEVICE_START_TREATMENT");
        Seconds(1);
        Type("SPUPTestScriptSimple.Sequence_DEVICE_STOP_TREATMENT");
        RunUntil(() => !Script.Flag_TreatmentRunning);
    }

    /// <summary>
    /// Session files match &lt;folder&gt;_*.txt inside a folder of the same name under
    /// persistentDataPath.
    /// </summary>
    static string[] SessionFiles(string folder) => Directory.GetFiles(Path.Combine(Application.persistentDataPath, folder), folder + "_*.txt");

    [Fact]
    public void TreatmentStartsRunsPausesAndStops()
    {
        LoadReadyWithPatient();
        Type("SPUPTestScriptSimple.Sequence_DEVICE_START_TREATMENT");
        // The session file already exists right after start, before any scene time passes.
        Assert.Single(SessionFiles("Patient_12345"));
        // After 6.5 s the elapsed time must still begin "00:00:0", meaning under ten seconds.
        Seconds(6.5f);
        Assert.NotNull(Scene.Stimulator.Running);
        Assert.StartsWith("00:00:0", Script.Text_TimeElapsed.text);
        Assert.StartsWith("Stimulating ", Script.Text_Stimulating_Stopped.text);
        Assert.InRange(Script.ProgressBar.BarValue, 0.25f, 0.3f);
        Assert.Equal("0.3%", Script.Text_Percent.text);

        Type("SPUPTestScriptSimple.Sequence_DEVICE_PAUSE_TREATMENT");
        // The elapsed time captured at pause must be unchanged after two more seconds.
        string paused = Script.Text_TimeElapsed.text;
        Seconds(2);
        Assert.Equal(paused, Script.Text_TimeElapsed.text);
        Assert.Equal("Treatment Paused", Script.Text_Status3.text);
        Assert.True(Scene.Stimulator.Running.Paused);

        // Starting again while paused resumes the treatment: Paused clears and the elapsed time
        // moves on.
        Type("SPUPTestScriptSimple.Sequence_DEVICE_START_TREATMENT");
        Seconds(1);
        Assert.False(Scene.Stimulator.Running.Paused);
        Assert.NotEqual(paused, Script.Text_TimeElapsed.text);

        Type("SPUPTestScriptSimple.Sequence_DEVICE_STOP_TREATMENT");
        // "Stopped" appears at once. The label is blank again only once the running flag has
        // fallen.
        Assert.Equal("Stopped", Script.Text_Stimulating_Stopped.text);
        RunUntil(() => !Script.Flag_TreatmentRunning);
        Assert.Null(Scene.Stimulator.Running);
        // The whole run, pause included, leaves one record on the device.
        Assert.Single(Scene.Stimulator.Records);
        Assert.Equal(0f, Script.ProgressBar.BarValue);
        Assert.Equal("", Script.Text_Stimulating_Stopped.text);
    }

    [Fact]
    public void TreatmentEndsAtTheSetDurationAndShowsItsMinutes()
    {
        LoadReadyWithPatient();
        // With fDuration set to 2, the run ends with 00:02:00 elapsed, so the value is taken in
        // minutes.
        Type("type fDuration 2");
        Type("SPUPTestScriptSimple.Sequence_DEVICE_START_TREATMENT");
        Seconds(40.5f);
        Assert.Equal("Stimulating 80", Script.Text_Stimulating_Stopped.text);
        // At 70.5 s the treatment is still running and the status shows its first minute.
        Seconds(30);
        Assert.True(Script.Flag_TreatmentRunning);
        Assert.StartsWith("Treatment 00:01:", Script.Text_Status3.text);
        RunUntil(() => Script.WhenDoneContainer.activeSelf, 60);
        Assert.StartsWith("00:02:00", Script.Text_TimeElapsed.text);
        // Only one record is stored for a treatment that ends by itself at its set duration.
        RunUntil(() => !Script.Flag_TreatmentRunning);
        Assert.Single(Scene.Stimulator.Records);
    }

    [Fact]
    public void EachEnteredPatientGetsItsFolderAtItsNextTreatment()
    {
        LoadReadyWithPatient();
        StartAndStop();
        // The new ID takes effect at the next start, so each patient ends with exactly one session
        // file.
        Type("type iPatientID 678");
        StartAndStop();
        Assert.Single(SessionFiles("Patient_12345"));
        Assert.Single(SessionFiles("Patient_678"));
    }

    [Fact]
    public void ReadTreatmentDatetimesReadsEveryRecordUntilDone()
    {
        LoadReadyWithPatient();
        // Two treatments give two records. The read must log the datetime list (payload 22), then
        // one payload 26 per record, then a DONE status.
        StartAndStop();
        StartAndStop();
        Type("SPUPTestScriptSimple.Sequence_DEVICE_READ_TREATMENT_DATETIMES");
        RunUntil(() => Script.Sequence == ReadMeasuredData);
        string log = LogText;
        Assert.Contains("ReadCompleteString() {\"PayloadType\":22,\"DateTimes\":[\"", log);
        // Split gives one more piece than there are matches, hence the -1; for example, two
        // matches give three pieces, which is counted as 2.
        Assert.Equal(2, log.Split("ReadCompleteString() {\"PayloadType\":26,\"dateTime\"").Length - 1);
        Assert.Contains("ReadCompleteString() {\"PayloadType\":26,\"Status\":\"DONE\"}", log);
    }

    [Fact]
    public void UnplugResetsAndSearchesAndPlugMakesTheDeviceReadyAgain()
    {
        LoadReadyWithPatient();
        Type("unplug");
        // One frame is enough for the unplug to reset the status, the ready flag, the screen
        // number and the patient ID.
        Engine.Step(FrameStep);
        Assert.Equal("Device disconnected", Script.Text_Status.text);
        Assert.False(Script.Flag_DeviceReady);
        Assert.Equal(1, Script.CurrentlyDisplayingScreen);
        Assert.Equal("", Script.InputField_PatientID.text);
        Assert.True(Script.ConnectDevice.activeSelf);
        Assert.All(new[] { Script.PatientID_Container, Script.VariableInputs_Container, Script.Stimulation_Container }, c => Assert.False(c.activeSelf));
        // After the reset the search runs with nothing attached until it reports "No Devices
        // found".
        RunUntil(() => Script.Text_Status3.text == "No Devices found");
        Type("plug");
        // After plugging in again, the handshake must reach DeviceReady and the same sequence as
        // the other tests.
        RunUntil(() => Script.Flag_DeviceReady && Script.Sequence == ReadMeasuredData);
        Assert.Equal("EarStim Device Ready", Script.Text_Status2.text);
    }
}
