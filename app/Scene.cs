// The start's scene: what Unity would load from the scene file, built in code, and the typed
// commands that stand in for a click or an entry (see the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using SerialPortUtility;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Load fills the scripts' public object fields by reflection and places the objects under their
/// containers. Command then drives the running scene by text: dotted words go to Click, type lines
/// to Type and screen to Screen. All three search the shared static GameObject.All list.
/// </summary>
public class Scene
{
    /// <summary>The port of the FTP stand-in on this machine, which both FTP settings point at.</summary>
    public const int FtpPort = 2121;

    public SPUPTestScriptSimple Script;
    public LogFileManager LogFile;
    public PreferencesManager Preferences;
    public TreatmentsManager Treatments;
    public ButtonManager Buttons;
    public SerialPortUtilityPro Port;
    /// <summary>
    /// Made once per Scene and kept across unplug and plug, so the device's settings, records and
    /// clock survive a reconnect.
    /// </summary>
    public Stimulator Stimulator = new Stimulator();
    /// <summary>
    /// Click searches the scripts in this order, and Load fills their fields in the reverse order.
    /// </summary>
    MonoBehaviour[] scripts;

    // Where the objects sit that the scripts find, or hide with a container.
    static readonly Dictionary<string, string> Parents = new Dictionary<string, string>
    {
        ["fTargetCurrent"] = "VariableInputs_Container", ["fFrequency"] = "VariableInputs_Container",
        ["fPulseWidth"] = "VariableInputs_Container", ["fDuration"] = "VariableInputs_Container",
        ["Avg. Intensity"] = "MeasuredData_Container", ["Text_OutputVoltage"] = "MeasuredData_Container", ["Text_Current"] = "MeasuredData_Container",
        ["iPatientID"] = "PatientID_Container", ["Text_PatientID"] = "PatientID_Container", ["PatientID_Placeholder"] = "PatientID_Container",
        ["iPatientID_ViewPatientHistory"] = "PatientID_PatientHistory",
        ["iDeviceSerialNum"] = "Serial_Firmware_Container", ["Text_FirmwareVersion"] = "Serial_Firmware_Container", ["Text_Serial"] = "Serial_Firmware_Container",
        ["Text_Stimulating_Stopped"] = "Stimulation_Container", ["Text_TimeElapsed"] = "Stimulation_Container", ["Text_Percent"] = "Stimulation_Container",
        ["ProgressBar"] = "Stimulation_Container", ["ButtonBurstOn"] = "Stimulation_Container", ["ButtonBurstOff"] = "Stimulation_Container",
        ["Text_LogFileView"] = "LogFileScrollView",
        ["ImageOfPatient640x480"] = "GroupDevice", ["drawImage640x480"] = "ImageOfPatient640x480",
        ["ImageOfPatient640x480b"] = "GroupHistory", ["drawImage640x480b"] = "ImageOfPatient640x480b",
    };

    // What the plain objects show that have no text of their own in the scripts.
    static readonly Dictionary<string, string> Labels = new Dictionary<string, string>
    {
        ["go_Text_Button_Start"] = "Start", ["go_Text_Button_Pause"] = "Pause", ["go_Text_Button_Stop"] = "Stop", ["WhenDoneContainer"] = "Run Again | Done",
    };

    /// <summary>Sets the data folders under root, builds the scene and runs every Awake.</summary>
    public static Scene Load(string root, bool manufacturing)
    {
        Engine.Unload();
        // Attached is static, so devices from an earlier Load would still be listed. After this
        // clear, the stimulator added below is the only attached device.
        SerialDevice.Attached.Clear();
        // Both folders are created under root before any script runs, and FullName makes the paths
        // absolute, so each root has its own data files.
        Application.dataPath = Directory.CreateDirectory(Path.Combine(root, "AppData")).FullName;
        Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(root, "PersistentData")).FullName;
        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;

        Scene scene = new Scene();
        scene.LogFile = new GameObject("LogFileManager").AddComponent<LogFileManager>();
        scene.Preferences = new GameObject("PreferencesManager").AddComponent<PreferencesManager>();
        scene.Treatments = new GameObject("TreatmentsManager").AddComponent<TreatmentsManager>();
        scene.Buttons = new GameObject("ButtonManager").AddComponent<ButtonManager>();
        scene.Script = new GameObject("SPUPTestScriptSimple").AddComponent<SPUPTestScriptSimple>();
        scene.scripts = new MonoBehaviour[] { scene.LogFile, scene.Preferences, scene.Treatments, scene.Buttons, scene.Script };
        // Only the manufacturing start creates this labelled object; nothing else in Load differs
        // between the two starts.
        if (manufacturing) { new GameObject("Text_ManufacturingApp").AddComponent<Text>().text = "Manufacturing App"; }

        // Because the order is reversed, SPUPTestScriptSimple claims its field names first. Its
        // objects keep the plain names that Parents, Labels, Find and the type command use, and a
        // later script with a field of the same name gets a prefixed object of its own.
        foreach (MonoBehaviour script in scene.scripts.Reverse())
        {
            foreach (FieldInfo field in script.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                // Only fields of type GameObject or of a Component type (Text, InputField, Image
                // and the like) are filled; all other fields keep their defaults.
                if (field.FieldType != typeof(GameObject) && !typeof(Component).IsAssignableFrom(field.FieldType)) { continue; }
                // Renamed so the patient ID entry matches its Parents entry and the command type
                // iPatientID.
                string name = field.Name == "InputField_PatientID" ? "iPatientID" : field.Name;
                // A name that is already taken, by an earlier field or by a script's own object,
                // gets the type name as a prefix, for example ButtonManager.Name when
                // SPUPTestScriptSimple already made Name.
                if (GameObject.All.Any(go => go.name == name)) { name = script.GetType().Name + "." + name; }
                field.SetValue(script, Create(field.FieldType, name));
            }
        }
        // These input fields are held by no script field, but the type command and Parents name
        // them; Create's return value is not kept.
        foreach (string name in new[] { "iPatientID_ViewPatientHistory", "fTargetCurrent", "fFrequency", "fPulseWidth", "fDuration", "Avg. Intensity", "iDeviceSerialNum" })
        {
            Create(typeof(InputField), name);
        }
        foreach (GameObject go in GameObject.All.Where(go => Parents.ContainsKey(go.name)))
        {
            // First throws when no object has the parent's name, so every container named in
            // Parents must exist by now. Objects that share a name all get the same parent.
            go.parent = GameObject.All.First(p => p.name == Parents[go.name]);
        }
        // The history group starts hidden. Its image objects are parented below it, so they are
        // inactive in the hierarchy and left out of Screen, Find and Type until the group is
        // shown.
        scene.Buttons.GroupHistory.SetActive(false);
        scene.Treatments.SyncFtp_Server = "127.0.0.1:" + FtpPort;
        scene.Treatments.UploadFtp_Address = "ftp://127.0.0.1:" + FtpPort + "/data";

        // The port is the component Create put in the script's serialPort field. Its
        // ReadCompleteString callback is set to the script's handler so that replies reach the
        // script.
        scene.Port = scene.Script.serialPort;
        scene.Port.ReadCompleteString = scene.Script.ReadCompleteString;
        SerialDevice.Attached.Add(scene.Stimulator);

        // Runs last, after every field, parent and device is in place, so the scripts' Awake finds
        // the scene complete.
        Engine.Load();
        return scene;
    }

    /// <summary>
    /// Builds the named object for one field. A label or frame image is added first; then, for a
    /// component type, a new instance is attached by hand as AddComponent would do, because the
    /// type is only known at run time.
    /// </summary>
    static object Create(Type type, string name)
    {
        GameObject go = new GameObject(name);
        if (Labels.ContainsKey(name)) { go.AddComponent<Text>().text = Labels[name]; }
        if (name.Contains("FlashingFrame") || name == "PatientIdFrameFlashing") { go.AddComponent<Image>(); }
        if (type == typeof(GameObject)) { return go; }
        Component component = (Component)Activator.CreateInstance(type);
        component.gameObject = go;
        go.components.Add(component);
        // Each input field gets a child object named NAME Text that holds its textComponent.
        if (component is InputField field) { field.textComponent = new GameObject(name + " Text", go).AddComponent<Text>(); }
        // drawImage objects get a 640x480 sprite, which Screen prints as image 640x480 until a
        // script replaces it.
        if (component is Image image && name.StartsWith("drawImage")) { image.sprite = new Sprite { texture = new Texture2D(640, 480) }; }
        return component;
    }

    /// <summary>Carries out one typed line and returns what it prints.</summary>
    public string Command(string line)
    {
        // The line is split at the first space only: type iPatientID 12 345 gives the word type
        // and the rest iPatientID 12 345. A line without a space gives a null rest.
        string[] parts = line.Trim().Split(' ', 2);
        string rest = parts.Length > 1 ? parts[1] : null;
        try
        {
            switch (parts[0])
            {
                case "": return "";
                case "screen": return Screen();
                case "unplug": SerialDevice.Attached.Remove(Stimulator); return "stimulator unplugged";
                case "plug": if (!SerialDevice.Attached.Contains(Stimulator)) { SerialDevice.Attached.Add(Stimulator); } return "stimulator plugged in";
                case "type": return Type(rest ?? "");
            }
            return parts[0].Contains('.') ? Click(parts[0], rest) : "unknown command: " + parts[0];
        }
        catch (Exception ex)
        {
            // Invoke wraps an exception thrown inside a script method, so the inner one is
            // reported, for example error: NullReferenceException: and its message.
            Exception error = ex is TargetInvocationException ? ex.InnerException : ex;
            return "error: " + error.GetType().Name + ": " + error.Message;
        }
    }

    /// <summary>Class.Method [argument]: a button's On Click, calling a public method of a script.</summary>
    string Click(string word, string argument)
    {
        string[] names = word.Split('.', 2);
        MonoBehaviour script = scripts.FirstOrDefault(s => s.GetType().Name == names[0]);
        // The name is split at the first dot only. The script is found by exact type name, and the
        // method by name and by having no parameter or one, depending on whether an argument was
        // given.
        MethodInfo method = script?.GetType().GetMethods().FirstOrDefault(m => m.Name == names[1] && m.GetParameters().Length == (argument == null ? 0 : 1));
        if (method == null) { return "no such button: " + word; }
        // The argument is converted to the parameter type with the invariant culture, so 2.5 reads
        // as two and a half in any locale; a bad value throws and Command reports it.
        object[] arguments = argument == null ? null : new[] { Convert.ChangeType(argument, method.GetParameters()[0].ParameterType, CultureInfo.InvariantCulture) };
        method.Invoke(script, arguments);
        return "";
    }

    /// <summary>type NAME [text]: the entry into a shown input field, then its value-changed and end-edit events.</summary>
    string Type(string entry)
    {
        // Only active input fields match, by the name alone or the name followed by a space. Names
        // may hold spaces, so the longest match wins: Avg. Intensity 5 picks Avg. Intensity over
        // any object named Avg.
        InputField field = GameObject.All.Where(go => go.activeInHierarchy && (entry == go.name || entry.StartsWith(go.name + " ")))
            .Select(go => go.GetComponent<InputField>()).Where(f => f != null).OrderByDescending(f => f.gameObject.name.Length).FirstOrDefault();
        if (field == null) { return "no input field shown for: " + entry; }
        string name = field.gameObject.name;
        // The rest of the entry, trimmed, becomes the text; type NAME alone sets an empty text.
        field.text = entry.Substring(name.Length).Trim();
        // Value-changed comes before end-edit, as with a typed entry followed by leaving the
        // field; both get the object's name, not the script's field name.
        Script.InputField_OnValueChanged(name);
        Script.InputField_OnEndEdit(name);
        return "";
    }

    /// <summary>What the renderer would show: every active text, input field, bar and image.</summary>
    public string Screen()
    {
        List<string> lines = new List<string>();
        // Objects are listed in creation order with one line per component; objects inactive in
        // the hierarchy are left out.
        foreach (GameObject go in GameObject.All.Where(go => go.activeInHierarchy))
        {
            foreach (Component component in go.components)
            {
                switch (component)
                {
                    // Empty texts are skipped and line breaks become spaces, so each component
                    // keeps to one line.
                    case Text text when text.text != "": lines.Add(go.name + ": " + text.text.Replace("\n", " ")); break;
                    case InputField field: lines.Add(go.name + ": [" + field.text + "]"); break;
                    // The format 0.# keeps at most one decimal, so 33.33 prints as 33.3%.
                    case ProgressBar bar: lines.Add(go.name + ": bar " + bar.BarValue.ToString("0.#", CultureInfo.InvariantCulture) + "%"); break;
                    case Image image when image.sprite != null: lines.Add(go.name + ": image " + image.sprite.texture.width + "x" + image.sprite.texture.height); break;
                    case Image image: lines.Add(go.name + ": color " + image.color); break;
                }
            }
        }
        return string.Join(Environment.NewLine, lines);
    }
}
