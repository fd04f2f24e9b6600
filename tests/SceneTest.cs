// Loads the start's scene in a temporary data folder and steps its frames with a fixed step.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class SceneTest : IDisposable
{
    protected const float FrameStep = 1 / 60f;
    protected readonly string Root = Directory.CreateTempSubdirectory("stim-").FullName;
    protected Scene Scene;
    protected SPUPTestScriptSimple Script => Scene.Script;

    protected Scene Load(bool manufacturing = false)
    {
        Scene = Scene.Load(Root, manufacturing);
        return Scene;
    }

    protected void Seconds(float seconds)
    {
        for (int i = 0; i < (int)Math.Round(seconds / FrameStep); i++) { Engine.Step(FrameStep); }
    }

    protected void RunUntil(Func<bool> done, float maxSeconds = 30)
    {
        for (float t = 0; t < maxSeconds && !done(); t += FrameStep) { Engine.Step(FrameStep); }
        Assert.True(done(), "not reached in " + maxSeconds + " s");
    }

    /// <summary>Loads the scene and runs it until the device is ready and reading measured data.</summary>
    protected void LoadReady(bool manufacturing = false)
    {
        Load(manufacturing);
        RunUntil(() => Script.Sequence == (int)SPUPTestScriptSimple.SequenceOfEvents.DEVICE_READ_MEASURED_DATA);
    }

    /// <summary>The physician screen with patient 12345 entered on a ready device.</summary>
    protected void LoadReadyWithPatient()
    {
        LoadReady();
        Type("SPUPTestScriptSimple.ShowPhysicianProgram");
        Type("type iPatientID 12345");
    }

    protected string Type(string line) => Scene.Command(line);

    protected static string Field(string name) => GameObject.All.First(go => go.name == name).GetComponent<InputField>().text;

    protected static string LogText => File.ReadAllText(Path.Combine(Application.persistentDataPath, "Log.txt"));

    public void Dispose()
    {
        Engine.Unload();
        Directory.Delete(Root, true);
    }
}
