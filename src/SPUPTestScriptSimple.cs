using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using SerialPortUtility;
using System.Globalization;

// FILENAME: SPUPTestScriptSimple.cs // USAGE: SERIAL PORT COMMUNICATION: UI sample.

public class SPUPTestScriptSimple:MonoBehaviour
{
    public SerialPortUtilityPro serialPort;
    public Int32 JSONtriggered;
    public string outputstr;
    public Int32 ReadResponse;

    private DeviceSettingValues ResponseValues = new DeviceSettingValues();
    private TreatmentRecord ResponseTreatmentRecord = new TreatmentRecord();
    public DeviceSettingValues CurrentDevice = new DeviceSettingValues();
    public DeviceSettingValues CurrentDeviceResponse = new DeviceSettingValues();// object contains all device properties to be sent, fully populated

    public Int32 CurrentlyDisplayingScreen = 1;
    public Int32 TenthsOfASecondDelay = 3;
    public Int32 ClockTimer_TenthsOfASecond = 0;

    public ProgressBar ProgressBar;// Progress bar to animate progression of treatment duration.
    public float ProgressBarPercentage = 0;// Track current percentage
    public float PreProgressBarPercentage = 0;// Track pre-percentage
    public DateTime ProgressBarStartDateTime;// Starting DateTime of the Progress Bar to compare against each DateTime as it progresses.
    public bool FlagUsingProgressBar = false;// Whether a start had been pressed and the progress bar has been moving

    public GameObject ButtonStartGreen, ButtonPauseYellow, ButtonStopRed;// Buttons and Text
    public GameObject go_Text_Button_Start, go_Text_Button_Pause, go_Text_Button_Stop;
    public Text Text_Stimulating_Stopped; 
    public GameObject ButtonStartLiteGreenBackground; // Show this Game Object when treatment is Running
    public GameObject ButtonStartGreenTriangleLighter;

    public GameObject PatientID_Container; // Headers and Containers
    public GameObject VariableInputs_Container;
    public GameObject MeasuredData_Container;
    public GameObject Stimulation_Container;
    public GameObject Camera_Container;
    public GameObject SerialNumberFlashingFrame;
    public GameObject Serial_Firmware_Container;

    public GameObject ButtonBurstOn, ButtonBurstOff;// Buttons to turn burst mode on and off
    public GameObject StartupScreen;
    public GameObject TabArea;
    public GameObject PatientID_PatientHistory; // either/or
    public GameObject PatientID_PhysicianProgram;
    public GameObject WhenDoneContainer; // Run Again, Done Buttons and "When Done, select..." text
    public GameObject ButtonPatientHistory; // Show button to enable Patient History
    public GameObject PatientIdFrameFlashing; // Show frame to highlight Patient ID entry
    public Int32 iPatientID_ViewPatientHistory = 0; // Called from LogFileManager to set PatientID to retrieve from Treatment records into GameObject variables

    public InputField InputField_PatientID;// Edit Patient ID Field
    public Text Text_PatientID; // Display Patient ID
    public GameObject PatientID_Placeholder; // Patient ID placeholder to show when text is empty

    public GameObject ConnectDevice;
    public GameObject DatePickerContainer; // Show any button to display the DatePicker.
    public GameObject PhysicianProgramContainer;
    public GameObject PatientHistoryContainer;
    public GameObject SelectionScreen_Container;
    private Int32 FrameCounter_FlashingSerialFrame = 0; // Flashing frame around Serial Number Container when Physician needs to input serial number to finish manufacturing
    private Int32 FrameCounter_FlashingPatientIdFrame = 0; // Flashing frame around Patient ID Container when Patient needs to input Patient ID to track Treatments

    public bool Flag_IsManufacturingApp = false; // if this program is the App used to manufacture units
    public bool Flag_SerialNumberHasBeenSet = false;
    public bool Flag_FlashingPatientIdFrame = true; // Flag
    private bool Flag_PatientID_Selected = false;
    private bool Flag_InitializedDeviceSettingValues = false;
    public Int32 Sequence;
    private string CurrentDeviceName = "";
    private string CurrentDeviceDate = "";
    private string ResponseString = "";
    public bool DeviceEarStim_Found=false;

    public Text Text_Status;
    public Text Text_Status2;
    public Text Text_Status3;
    public Text Text_FirmwareVersion;// Device Firmware Version
    public Text Text_Serial;// Device Serial
    public Text Text_BatteryStatus;// Battery Status bottom of app, update as battery status changes
    public Text Text_BatteryTitle;// Battery Title at the bottom of app
    public GameObject BatteryLowFrame;// Show this image as red when battery low
    public Text Text_OutputVoltage;
    public Text Text_Current;

    public Text Text_TimeElapsed;
    public Text Text_Percent;
    public Int32 deviceList_CurrentDeviceNumber = 0;
    public Int32 deviceList_NumDevices = 0;
    public Int32 WaitingForSequenceResponse = 0;
    public bool CurrentlyWaitingForResponse = false; // After command, check for response
    public bool ResponseReceived = false;
    public bool Flag_DeviceConnected = false;
    public bool Flag_DeviceReady = false;
    DateTime ProgressBarDurationDateTime; // variable to move through each second of the duration
    TimeSpan TimeSpanDuration;
    int CurrentDevicelistNumberToTry = 0;
    private Int32 PreSequence=0;
    private bool Flag_ReceivedFirmware=false;
    private bool Flag_FlashingSerialNumberFrame=false;
    public bool Flag_TreatmentRunning = false;
    public bool Flag_TreatmentPaused = false;
    public bool Flag_PatientFolderFileCreated = false;
    double TotalMillisecondsDuration = 0;
    public int UpdateCounter;
    public int Counter_GreenTriangleLighter = 0;

    private bool Flag_ActiveFieldsSetFromDeviceValues=false; // Values from device which are editable to allow Physician or Patient to modify, show when device is ready with serial and firmware received

    private bool DateNotSetFlag = false;

    private bool FlagTriggerSelectInputField=false;
    private InputField theLastInputField = null;
    private bool FlagTriggerDeselectInputField=false;

    /// <summary>
    /// It uses the <see cref="JsonUtility.ToJson(object)"/>
    /// internally.
    /// As a result, the same limitations apply.
    /// </summary>
    /// <returns> The JSON representation of the object.
    ///</returns>
    public string SaveToJSONString()
    {
        string JSONstr = JsonUtility.ToJson(CurrentDevice);
        return JSONstr;
    }// SaveToJSONString

    /// <summary>
    /// The manufacturing build is detected by an active object named Text_ManufacturingApp in the
    /// scene. Find does not see inactive objects, so the object must be active at Awake.
    /// </summary>
    public void Awake()
    {
        GameObject go_Text_ManufacturingApp = GameObject.Find("Text_ManufacturingApp");
        if (go_Text_ManufacturingApp != null)
        {
            Flag_IsManufacturingApp = true;
        }
    }//Awake

    //IMPORTANT:
    /*******************
    GameObject.Find() DOES NOT WORK WHEN COMPONENT OR COMPONENT FULLY COMPONENT IS INACTIVE, Start() ONLY RUNS WHEN GameObject IS SET TO ACTIVE
    ********************/
    public void Start()
    {
        LogFileManager.LogOut("SPUPTestScriptSimple: Start()");

        Flag_PatientID_Selected = false;
        Flag_ActiveFieldsSetFromDeviceValues = false;
        VariableInputs_Container.SetActive(false);
        MeasuredData_Container.SetActive(false);
        Stimulation_Container.SetActive(false);
        // The clinical app hides selection, camera and physician screens until chosen; the
        // manufacturing app hides the patient ID entry instead.
        if (Flag_IsManufacturingApp == false)
        {
            SelectionScreen_Container.SetActive(false);
            Camera_Container.SetActive(false);
            PhysicianProgramContainer.SetActive(false);
        }
        else
        {
            PatientID_Container.SetActive(false);
        }
        Flag_DeviceConnected = false;
        Flag_DeviceReady = false;

        ResetVariablesForDisconnectOrStopMode();
        ProgressBar.BarValue = ProgressBarPercentage;

        Text_Status.text = "No devices connected";
        Text_Status2.text = Text_Status3.text = "";

        if(Flag_IsManufacturingApp == false)  ConnectDevice.SetActive(true);

        // The initialize payload type is set before serialising, so the logged JSON reflects the
        // initialize message.
        CurrentDevice.PayloadType = DataType.Initialize_DeviceSettingValues;
        outputstr = SaveToJSONString();

        Debug.Log(outputstr);

        StartCoroutine(ClockTimer_Seconds());
    }// Start

    /// <summary>
    /// Drives the dispatch delay in LateUpdate. One tick is 0.1 s of scaled time, and the step
    /// functions set the tick back to start their waits.
    /// </summary>
    private IEnumerator ClockTimer_Seconds()
    {
        while (true)
        {
            ClockTimer_TenthsOfASecond++;
            yield return new WaitForSeconds(0.1f);
        }
    }// ClockTimer_Seconds

    //Input and save Calculator values into device object
    public void SetInputFieldToVariable(string inputFieldName, string valueStr)
    {
        // Input fields are written only on screens 3 and above. GameObject.Find only finds active
        // objects, so the containers are activated first.
        if (CurrentlyDisplayingScreen >= 3)
        {
            MeasuredData_Container.SetActive(true);
            VariableInputs_Container.SetActive(true);
            try
            {
                // inputFieldName must be the GameObject name of the field. A missing or inactive
                // field throws, and the throw is caught below.
                GameObject InputField_go = GameObject.Find(inputFieldName);
                InputField InputFieldToSet = null;
                InputFieldToSet = InputField_go.GetComponent<InputField>();
                if (InputFieldToSet != null)
                {
                    InputFieldToSet.text = valueStr;
                }

                InputFieldToSet.selectionColor = new Color32(245, 245, 245, 255);
                InputFieldToSet.textComponent.color = Color.black;
            }
            catch
            {
                Debug.Log("error: SetInputFieldToVariable(), inputFieldName="+inputFieldName+", valueStr="+valueStr);
                return; // cancel done edit
            }
        }
    }// SetInputFieldToVariable

    public void InitializeDeviceSettingValues()
    {
        // Runs once per connection. Flag_InitializedDeviceSettingValues is cleared again only when
        // the reset runs while not connected and ready.
        if (Flag_DeviceConnected == true && Flag_DeviceReady == true && Flag_InitializedDeviceSettingValues == false)
        {
            CurrentDevice.fCurrentSensed = 0;
            CurrentDevice.fVoltageSensed = 0;
            CurrentDevice.fReadBatteryStatus = 0.0f;
            // Input defaults are written only when the physician screen (3) is showing. The
            // history screen (4) only shows the current target current.
            if (CurrentlyDisplayingScreen == 3)
            {
                CurrentDevice.fTargetCurrent = 0;
                SetInputFieldToVariable("fTargetCurrent", CurrentDevice.fTargetCurrent.ToString("0.0"));
                CurrentDevice.fPulseWidth = 100; // 50 for upper/lower ear electrodes
                SetInputFieldToVariable("fPulseWidth", CurrentDevice.fPulseWidth.ToString("000"));
                CurrentDevice.fFrequency = 130; // 200 for upper/lower ear electrodes
                SetInputFieldToVariable("fFrequency", CurrentDevice.fFrequency.ToString("000"));
                CurrentDevice.fDuration = 40;
                SetInputFieldToVariable("fDuration", CurrentDevice.fDuration.ToString("00"));
                CurrentDevice.fVoltage = 0.0f;
            }
            if (CurrentlyDisplayingScreen == 4)
            {
                SetInputFieldToVariable("Avg. Intensity", CurrentDevice.fTargetCurrent.ToString("0.0 ma"));
            }
            CurrentDevice.iNumTreatmentRecords = 0;
            CurrentDevice.iTimestampDelay = 10;
            // Patient ID 0 stands for "not set".
            CurrentDevice.iPatientID = 0; // Default to not set, must be at least 1000
            CurrentDevice.iFirmwareVersion = 0;
            CurrentDevice.iDeviceSerialNum = 0;// Default to not set, must be at least 1
            Flag_InitializedDeviceSettingValues = true;
        }
    }// InitializeDeviceSettingValues

    /// <summary>
    /// Keeps up to three status lines. Fewer lines shift as the connection advances: while
    /// disconnected all three roll, while connected the top line is kept, and while ready only the
    /// last line changes.
    /// </summary>
    public void StatusCrawl_AddText(string theTextToAdd)
    { // Keep last three statuses to show to user
        if (Flag_DeviceReady == true)
        {
            Text_Status3.text = theTextToAdd;
        }
        else if (Flag_DeviceConnected == true)
        {
            Text_Status2.text = Text_Status3.text;
            Text_Status3.text = theTextToAdd;
        }
        else
        {
            Text_Status.text = Text_Status2.text;
            Text_Status2.text = Text_Status3.text;
            Text_Status3.text = theTextToAdd;
        }        
    }// StatusCrawl_AddText

    public void ClickedToEnableSelectionScreen()
    {
        CurrentlyDisplayingScreen = 2;
    }// ClickedToEnableSelectionScreen

    public void ClickedPatientButton()
    {
        LogFileManager.LogOut("ClickedPatientButton()");
        if (Flag_DeviceConnected == false || Flag_DeviceReady == false)
        {
            if (StartupScreen != null)
            {
                int iFlag_DeviceConnected=0, iDeviceReady=0;
                if (Flag_DeviceConnected == true)
                {
                    iFlag_DeviceConnected = 1;
                }
                if (Flag_DeviceReady == true)
                {
                    iDeviceReady = 1;
                }
                LogFileManager.LogOut("ClickedPatientButton, DeviceConnected:" + iFlag_DeviceConnected + ", DeviceRead:" + iDeviceReady);
            }
            if (PatientID_PatientHistory != null)
            {
                PatientID_PatientHistory.gameObject.SetActive(true); // active
            }
            InputField_PatientID.text = "";
            Text_PatientID.text = "";
            Text_Percent.text = "";
            Text_Status.color = Text_Status2.color = new Color(0.717f, 0.717f, 0.0f); // yellow
            go_Text_Button_Start.SetActive(false);
            go_Text_Button_Pause.SetActive(false);
            go_Text_Button_Stop.SetActive(false);
            PatientID_Container.SetActive(false);
            VariableInputs_Container.SetActive(false);
            MeasuredData_Container.SetActive(false);
            Stimulation_Container.SetActive(false);
            Camera_Container.SetActive(false);
            Serial_Firmware_Container.SetActive(false);
        }
        if (Flag_DeviceConnected == true || Flag_DeviceReady == true)
        {
            PatientID_Container.SetActive(true);
            VariableInputs_Container.SetActive(true);
            MeasuredData_Container.SetActive(true);
            Stimulation_Container.SetActive(true);
            Camera_Container.SetActive(true);
        }
    }// ClickedPatientButton

    public void ClickedBackButton()
    {
        PatientID_Container.gameObject.SetActive(false);
        DatePickerContainer.gameObject.SetActive(false);
        PhysicianProgramContainer.gameObject.SetActive(false);
        PatientHistoryContainer.gameObject.SetActive(false);
    }// clickedBackButton

    public void ShowPatientHistory()
    {
        CurrentlyDisplayingScreen = 4;
        PatientID_Container.gameObject.SetActive(false);
    }// ShowPatientHistory

    public void ShowPhysicianProgram()
    {
        CurrentlyDisplayingScreen = 3;
        PatientID_Container.gameObject.SetActive(true);
        if (Flag_DeviceReady == true) { ConnectDevice.SetActive(false); }
        else { ConnectDevice.SetActive(true); }
        if (Flag_DeviceConnected == false || Flag_DeviceReady == false)
        {
            int iFlag_DeviceConnected = 0, iDeviceReady = 0;
            if (Flag_DeviceConnected == true)
            {
                iFlag_DeviceConnected = 1;
            }
            if (Flag_DeviceReady == true)
            {
                iDeviceReady = 1;
            }
            LogFileManager.LogOut("ShowPhysicianProgram(), DeviceConnected:" + iFlag_DeviceConnected + ", DeviceRead:" + iDeviceReady);
            InputField_PatientID.text = "";
            Text_PatientID.text = "";
            Text_Percent.text = "";
            Text_Status.color = Text_Status2.color = new Color(0.717f, 0.717f, 0.0f); // yellow
            go_Text_Button_Start.SetActive(false);
            go_Text_Button_Pause.SetActive(false);
            go_Text_Button_Stop.SetActive(false);
            VariableInputs_Container.SetActive(false);
            MeasuredData_Container.SetActive(false);
            Stimulation_Container.SetActive(false);
            Serial_Firmware_Container.SetActive(false);
        }
    }// ShowPhysicianProgram

    public void FillActiveFieldsWithDeviceValues()
    { /* Values from device which are editable to allow Physician or Patient to modify, show when device is ready with serial and firmware received */
        // Fills the inputs once, only after settings were initialized and a patient ID was
        // entered. Flag_ActiveFieldsSetFromDeviceValues blocks repeats until the next reset.
        if(Flag_ActiveFieldsSetFromDeviceValues == false && Flag_InitializedDeviceSettingValues == true
            && Flag_PatientID_Selected == true)
        {
            MeasuredData_Container.SetActive(true);
            Stimulation_Container.SetActive(true);
            VariableInputs_Container.SetActive(true);
            Camera_Container.SetActive(true);
            CurrentDevice.fTargetCurrent = 0;
            SetInputFieldToVariable("fTargetCurrent", CurrentDevice.fTargetCurrent.ToString("0.0"));
            CurrentDevice.fPulseWidth = 100; // 50 for upper/lower ear electrodes
            SetInputFieldToVariable("fPulseWidth", CurrentDevice.fPulseWidth.ToString("000"));
            CurrentDevice.fFrequency = 130; // 200 for upper/lower ear electrodes
            SetInputFieldToVariable("fFrequency", CurrentDevice.fFrequency.ToString("000"));
            CurrentDevice.fDuration = 40;
            SetInputFieldToVariable("fDuration", CurrentDevice.fDuration.ToString("00"));

            Flag_ActiveFieldsSetFromDeviceValues = true;
        }
    }//FillActiveFieldsWithDeviceValues

    public void ResetVariablesForDisconnectOrStopMode()
    {
LogFileManager.LogOut("ResetVariablesForDisconnectOrStopMode()");
        Flag_FlashingSerialNumberFrame = false;
        Flag_TreatmentRunning = false;
        Flag_TreatmentPaused = false;
        Text_Stimulating_Stopped.text = "";
        ButtonStartLiteGreenBackground.SetActive(false);
        ButtonStartGreenTriangleLighter.SetActive(false);
        // The year 2000 value is the "not started" marker that LateUpdate checks for to re-seed
        // the elapsed counters.
        TimeSpanDuration = new TimeSpan(0, 0, 0);
        ProgressBarDurationDateTime = new DateTime(2000, 1, 1, 1, 1, 1);
        ProgressBar.BarValue = 0;
        ProgressBarPercentage = 0;
        // The patient, field and container state below is only cleared when the device is not both
        // connected and ready. A stop while ready keeps the patient ID and settings for the next
        // run.
        if (Flag_DeviceConnected == false || Flag_DeviceReady == false)
        {
            int iFlag_DeviceConnected = 0, iDeviceReady = 0;
            Flag_InitializedDeviceSettingValues = false;
            Flag_PatientID_Selected = false;
            Flag_ActiveFieldsSetFromDeviceValues = false;
            if (BatteryLowFrame.gameObject != null)
            {
                BatteryLowFrame.gameObject.SetActive(false);
            }
            if (Flag_DeviceConnected == true)
            {
                iFlag_DeviceConnected = 1;
            }
            if (Flag_DeviceReady == true)
            {
                iDeviceReady = 1;
            }
            LogFileManager.LogOut("ResetVariablesForDisconnectOrStopMode(), DeviceConnected:" + iFlag_DeviceConnected + ", DeviceRead:" + iDeviceReady);
            if (StartupScreen != null)
            {
                StartupScreen.gameObject.SetActive(true);
                WhenDoneContainer.SetActive(false);
            }

            // Runs only while connected and ready, so inside this branch it has no effect.
            InitializeDeviceSettingValues();
            Text_Percent.text = "";
            Text_Status.color = Text_Status2.color = new Color(0.717f, 0.717f, 0.0f);
            go_Text_Button_Start.SetActive(false);
            go_Text_Button_Pause.SetActive(false);
            go_Text_Button_Stop.SetActive(false);
            if (Flag_IsManufacturingApp == false)
            {
                ConnectDevice.SetActive(true);
                PatientID_Container.SetActive(false); // Hide for normal Clinical app		
            }
            VariableInputs_Container.SetActive(false); // Inputs for Target Current, Frequency, etc.
            MeasuredData_Container.SetActive(false); // Measured impedance, voltage, current on the device
            Stimulation_Container.SetActive(false); // Start/Pause/Stop/Burst, Green background indicator, Progress Bar, Intensity Variables
            Serial_Firmware_Container.SetActive(false);
            if (Flag_IsManufacturingApp == false)
            {
                Camera_Container.SetActive(false); // Camera is available but not initally displayed until PatientID is selected
            }
            // A value of -5 holds the next dispatch for about 0.9 s after a reset while not
            // connected and ready.
            ClockTimer_TenthsOfASecond = -5;
        }
    }// ResetVariablesForDisconnectOrStopMode

    public void DeviceDisconnected()
    {
        LogFileManager.LogOut("DeviceDisconnected()");
        Flag_DeviceConnected = false;
        Flag_DeviceReady = false;
        CurrentlyDisplayingScreen = 1;
        ResetVariablesForDisconnectOrStopMode();
        Flag_FlashingPatientIdFrame = true;
        ConnectDevice.SetActive(true);
        Text_Status.text = Text_Status2.text = Text_Status3.text = "";
        if (Flag_IsManufacturingApp == false && PhysicianProgramContainer.gameObject != null)
        {
            PhysicianProgramContainer.SetActive(false);
        }
        Text_PatientID.text = "";
        PatientID_Placeholder.gameObject.SetActive(true);
        CurrentDevicelistNumberToTry = 0; Sequence = (int)SequenceOfEvents.DISCONNECTED;
        WaitingForSequenceResponse = 0;
        CurrentlyWaitingForResponse = ResponseReceived = false;
        CurrentDeviceName = "";
        if (serialPort != null)
        {
            serialPort.Close();
        }
        Text_Status.text = "Device disconnected";
        Text_Status2.text = Text_Status3.text="";
        InputField_PatientID.text = "";
        Text_PatientID.text = "";
        if (Flag_IsManufacturingApp == false)// Clinical version of the app
        {
            SelectionScreen_Container.gameObject.SetActive(false);
            PatientID_Container.gameObject.SetActive(false);
            DatePickerContainer.gameObject.SetActive(false);
            PhysicianProgramContainer.gameObject.SetActive(false);
            PatientHistoryContainer.gameObject.SetActive(false);
        }
    }// DeviceDisconnected

    public void DeviceNotFound()
    {
        LogFileManager.LogOut("DeviceNotFound()");
        StatusCrawl_AddText("Cycling through devices");
        CurrentDevicelistNumberToTry++;
        Sequence = (int)SequenceOfEvents.DEVICE_LIST_SEARCH; // Continue 
        WaitingForSequenceResponse = 0;
        CurrentlyWaitingForResponse = ResponseReceived = false;
        CurrentDeviceName = "";
        DeviceEarStim_Found = false;
        if (serialPort != null)
        {
            serialPort.Close();
        }
    }// DeviceNotFound

    public void NoDevicesFound()
    {
        LogFileManager.LogOut("NoDevicesFound()");
        StatusCrawl_AddText("No Devices found");
        if (serialPort != null) { serialPort.Close(); } // drop current port
        Sequence = WaitingForSequenceResponse = 0;
        CurrentlyWaitingForResponse = ResponseReceived = false;
        CurrentDeviceName = "";
        DeviceEarStim_Found = false;
        // Holds the next search pass for about 0.6 s.
        ClockTimer_TenthsOfASecond = -2; // end wait of sequence
    }// NoDevicesFound

    /// <summary>
    /// Every step advance clears ResponseReceived and restarts the dispatch delay from 0.
    /// </summary>
    public void Sequence_IncrementToNextFunction()
    {
        ResponseReceived = false;
        Sequence++;
        ClockTimer_TenthsOfASecond = 0;
        Debug.Log("Sequence = " + Sequence);
        LogFileManager.LogOut("Sequence_IncrementToNextFunction() Sequence = " + Sequence);
    }// Sequence_IncrementToNextFunction

    public void Sequence_DEVICE_LIST_SEARCH()
    {
        CurrentDeviceName = "";
        DeviceEarStim_Found = false;

        if (Sequence != PreSequence)
        {
            LogFileManager.LogOut("starting: Sequence_DEVICE_LIST_SEARCH()");
        }
        PreSequence = Sequence;
        StatusCrawl_AddText("Device List Search");
        // The list is fetched again on every pass, so devices plugged in during the search are
        // picked up.
        SerialPortUtilityPro.DeviceInfo[] deviceList = SerialPortUtility.SerialPortUtilityPro.GetConnectedDeviceList(serialPort.OpenMethod);
        deviceList_NumDevices = deviceList.Length;

        // One list entry is tried per pass. CurrentDevicelistNumberToTry moves past entries that
        // fail to open or whose name check fails. Once it reaches the list length, the search is
        // reported as "no devices", and the DISCONNECTED case later restarts from entry 0.
        if (deviceList_NumDevices == 0 || CurrentDevicelistNumberToTry >= deviceList_NumDevices)
        {
            Debug.Log("Reset Sequence");
            NoDevicesFound();
        }
        else
        {
            int currentDeviceNumber = 0;
            foreach (var device in deviceList)
            {
                if (currentDeviceNumber == CurrentDevicelistNumberToTry)
                {
                    Debug.Log($"VendorID:{device.Vendor} DeviceName:{device.SerialNumber} PortName:{device.PortName}");

                    // If the chosen entry fails to open, e.g. it is busy, it is passed over like a
                    // device that does not answer, and the next pass tries the next entry.
                    if (serialPort.OpenDevice(device.Vendor, device.Product, device.SerialNumber) == true) // exit loop only when a port is found
                    {
                        LogFileManager.LogOut("Reading Port: " + device.PortName);
                        StatusCrawl_AddText("Reading Port: " + device.PortName);
                        Sequence_IncrementToNextFunction();
                        return;
                    }
                    DeviceNotFound();
                    return;
                }
                currentDeviceNumber++;
            }
        }
    }//Sequence_DEVICE_LIST_SEARCH

    public void Sequence_DEVICE_REQUEST_NAME()
    {
        LogFileManager.LogOut("Sequence_DEVICE_REQUEST_NAME()");
        StatusCrawl_AddText("Requesting Device name");
        // PreSequence differs from Sequence only on the first pass through this step, so the name
        // request is written once per entry into it.
        if (PreSequence != Sequence)
        {
            WaitingForSequenceResponse = (int)SequenceOfEvents.DEVICE_WAIT_FOR_NAME; // wait for next sequence event for a response
            CurrentlyWaitingForResponse = true;
            ResponseReceived = false;
            ClockTimer_TenthsOfASecond = -2;
            // Payload 20 is DataType.Read_EarstimIdentify.
            serialPort.WriteCRLF("{\"PayloadType\": 20}");
            Debug.Log("Sequence_DEVICE_REQUEST_NAME()");
        }
        PreSequence = Sequence;

        Sequence_IncrementToNextFunction(); // Next Function is normally the response wait function
    }// Sequence_DEVICE_REQUEST_NAME

    /// <summary>
    /// Runs from the dispatch tick as well as from ReadCompleteString. If no "EarStim" reply has
    /// arrived by the tick, the current port is dropped and the next list entry is tried.
    /// </summary>
    public void Sequence_DEVICE_WAIT_FOR_NAME()
    {
        LogFileManager.LogOut("Sequence_DEVICE_WAIT_FOR_NAME()");
        // Marks this step as already entered, so status and logging do not repeat as if the step
        // were new.
        PreSequence = Sequence;// Keeps sequence from reinitializing next iteration
        StatusCrawl_AddText("Wait response: name");
        CurrentlyWaitingForResponse = true;
        if (ResponseReceived)
        {
            Debug.Log("Sequence_DEVICE_WAIT_FOR_NAME() Response Received");
            // CurrentDeviceName is only set by ReadCompleteString when a reply contains "EarStim"
            // while waiting for the name.
            if (CurrentDeviceName == "EarStim")
            {
                Debug.Log("CurrentDeviceName = " + CurrentDeviceName);
                Sequence_IncrementToNextFunction();
                return;
            }
        }
        DeviceNotFound();
    }// Sequence_DEVICE_WAIT_FOR_NAME

    public void Sequence_DEVICE_EARSTIM_FOUND()
    {
        if(TabArea!=null)
        {
            TabArea.gameObject.SetActive(true);
        }
        LogFileManager.LogOut("Sequence_DEVICE_EARSTIM_FOUND()");
        PreSequence = Sequence; // Keeps sequence from reinitializing next iteration
        Debug.Log("Sequence_DEVICE_EARSTIM_FOUND()");
        StatusCrawl_AddText("EarStim Device Found");
        // A handle of -1 means the port is not open. The sequence falls back to 0 (DISCONNECTED),
        // which restarts the search from the first entry.
        if(serialPort.SerialPortHandle == -1)
        {
            LogFileManager.LogOut("Sequence_DEVICE_EARSTIM_FOUND(), serialPort = null");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
        }
        if (serialPort == null)
        {
            LogFileManager.LogOut("Sequence_DEVICE_EARSTIM_FOUND(), serialPort = null");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
        }
        if (serialPort.Flag_DeviceDisconnected == true)
        {
            LogFileManager.LogOut("Sequence_DEVICE_EARSTIM_FOUND(), serialPort.Flag_DeviceDisconnected == true");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
        }
        Sequence_IncrementToNextFunction();
    }//Sequence_DEVICE_EARSTIM_FOUND

    public void Sequence_DEVICE_CONNECTED()
    {
        if (serialPort.SerialPortHandle == -1)
        {
            LogFileManager.LogOut("Sequence_DEVICE_CONNECTED(), serialPort = null");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
        }
        if (serialPort == null)
        {
            LogFileManager.LogOut("Sequence_DEVICE_CONNECTED(), serialPort = null");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            Sequence_DEVICE_LIST_SEARCH();
            return;
        }
        if (serialPort.Flag_DeviceDisconnected == true)
        {
            LogFileManager.LogOut("Sequence_DEVICE_CONNECTED(), serialPort.Flag_DeviceDisconnected == true");
            ResetVariablesForDisconnectOrStopMode();
            Sequence = (int)SequenceOfEvents.DISCONNECTED;
            return;
        }
        LogFileManager.LogOut("Sequence_DEVICE_CONNECTED()");
        PreSequence = Sequence;
        Text_Status.text = "EarStim Device Connected";
        Flag_DeviceConnected = true;
        if(Flag_IsManufacturingApp == false)  ConnectDevice.SetActive(false);
        Text_Status.color = new Color(0, 0.6f, 0); // used to be green
        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_CONNECTED

    public void Sequence_DEVICE_GET_FIRMWARE()
    {
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;
        LogFileManager.LogOut("Sequence_DEVICE_GET_FIRMWARE()");
        // Payload 16 is DataType.Read_iFirmwareVersion.
        serialPort.WriteCRLF(@"{""PayloadType"": 16}");
        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_GET_FIRMWARE

    public void Sequence_DEVICE_WAIT_FOR_FIRMWARE()
    {
        if (ResponseString.Contains(""))
        {
            Flag_ReceivedFirmware = true;
        }
        Sequence_IncrementToNextFunction();
    }//Sequence_DEVICE_WAIT_FOR_FIRMWARE

    public void GET_DATE()
    {
        LogFileManager.LogOut("GET_DATE()");
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        serialPort.WriteCRLF(@"{""PayloadType"": 3}"); // Write String is Data Type
    }// GET_DATE

    public void Sequence_DEVICE_GET_DATE()
    {
        LogFileManager.LogOut("Sequence_DEVICE_GET_DATE()");
        StatusCrawl_AddText("Requesting Date");
        WaitingForSequenceResponse = (int)SequenceOfEvents.DEVICE_GET_DATE;
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;
        // Payload 3 is DataType.Read_DeviceDateTime.
        serialPort.WriteCRLF(@"{""PayloadType"": 3}"); // Write String is Data Type
        Debug.Log("Sequence_DEVICE_GetDate()");

        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_GET_DATE

    public void Sequence_DEVICE_WAIT_FOR_DATE()
    {
        LogFileManager.LogOut("Wait response: Date");
        StatusCrawl_AddText("Wait response: Date");
        CurrentlyWaitingForResponse = true; // Display waiting icon/text ("wait...")
        PreSequence = Sequence;// Keeps sequence from reinitializing next iteration
        Debug.Log("Sequence_DEVICE_WAIT_FOR_DATE() Response Received");

        // reset date if date not yet set
        DateNotSetFlag = false;
        // Any date text containing "2000" or "0000" is treated as a device whose clock was never
        // set.
        if (CurrentDeviceDate.Contains("2000") || CurrentDeviceDate.Contains("0000"))
        {
            DateNotSetFlag = true;
            // Both branches set Sequence before calling the step directly. The step's own
            // increment then lands on the wait state that follows it.
            Sequence = (int)SequenceOfEvents.DEVICE_DATE_NOT_SET;
            Sequence_DEVICE_DATE_NOT_SET();
        }
        else
        {
            Sequence = (int)SequenceOfEvents.DEVICE_REQUEST_SETTING_VALUES;
            Sequence_DEVICE_REQUEST_SETTING_VALUES();
        }
    }// Sequence_DEVICE_WAIT_FOR_DATE

    public void Sequence_DEVICE_DATE_NOT_SET()
    {
        LogFileManager.LogOut("Sequence_DEVICE_DATE_NOT_SET()");
        StatusCrawl_AddText("Date not set");
        CurrentlyWaitingForResponse = false;
        Debug.Log("Sequence_DEVICE_WAIT_FOR_DATE() Response Received");

        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_DATE_NOT_SET

    public void Sequence_DEVICE_REQUEST_SETTING_VALUES()
    {
        LogFileManager.LogOut("Sequence_DEVICE_REQUEST_SETTING_VALUES()");
        StatusCrawl_AddText("Request Settings");
        WaitingForSequenceResponse = (int)SequenceOfEvents.DEVICE_WAIT_FOR_SETTING_VALUES; // wait for next sequence event for a response
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;
        // Payload 1 is DataType.Read_DeviceSettingValue.
        serialPort.WriteCRLF(@"{""PayloadType"": 1}"); // Write String is Data Type
        Debug.Log("Sequence_DEVICE_REQUEST_SETTING_VALUES()");

        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_REQUEST_SETTING_VALUES

    public void Sequence_DEVICE_WAIT_FOR_SETTING_VALUES()
    {
        LogFileManager.LogOut("Wait response: setting");
        StatusCrawl_AddText("Wait response: settings");
        Debug.Log("Sequence_DEVICE_WAIT_SETTING_VALUES() " + ResponseString);
        PreSequence = Sequence;// Keeps sequence from reinitializing next iteration
        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_WAIT_FOR_SETTING_VALUES

    public void Sequence_DEVICE_REQUEST_INITIALIZE()
    {
        LogFileManager.LogOut("Sequence_DEVICE_REQUEST_INITIALIZE()");
        StatusCrawl_AddText("Initializing Device");
        WaitingForSequenceResponse = (int)SequenceOfEvents.DEVICE_WAIT_FOR_INITIALIZE; // wait for next sequence event for a response
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;
        JSONtriggered++;
        CurrentDevice.PayloadType = DataType.Initialize_DeviceSettingValues;
        // This fixed settings object is sent as the initialize message. The reply to it fills the
        // firmware, serial, battery, voltage and current labels.
        CurrentDevice.iFirmwareVersion = 102030;
        CurrentDevice.iPatientID = 0; // No default, must be 1000+
        CurrentDevice.iDeviceSerialNum = 0; // Default if not yet set, set by physician/supervisor via serial port for each device.
        CurrentDevice.iTimestampDelay = 10;
        CurrentDevice.fVoltage = 3;
        CurrentDevice.fTargetCurrent = 3;
        CurrentDevice.fPulseWidth = 100; // 50 for upper/lower ear electrodes
        CurrentDevice.fFrequency = 130; // 200 for upper/lower ear electrodes
        CurrentDevice.fDuration = 40;
        CurrentDevice.iNumTreatmentRecords = 0;
        CurrentDevice.fVoltageSensed = 3.0f;
        CurrentDevice.fCurrentSensed = 3.0f;
        CurrentDevice.fReadBatteryStatus = 96.5f;
        CurrentDevice.iBurstMode = 0;
        serialPort.WriteJSON(CurrentDevice);
        Debug.Log("Sequence_DEVICE_REQUEST_INITIALIZE()");
        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_REQUEST_INITIALIZE

    public void Sequence_DEVICE_WAIT_FOR_INITIALIZE()
    {
        StatusCrawl_AddText("Wait response: initialize");
        Debug.Log("Sequence_DEVICE_WAIT_FOR_INITIALIZE()");
        PreSequence = Sequence;// Keeps sequence from reinitializing next iteration
        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_WAIT_FOR_INITIALIZE

    public void Sequence_DEVICE_DATE_SYNCHRONIZE()
    {
        LogFileManager.LogOut("Sequence_DEVICE_DATE_SYNCHRONIZE()");
        DateTime tempDateTime = DateTime.UtcNow;
        // The date is built from UTC time fields in the form year-month-dayThour:minute:second
        // followed by Z. It is sent with payload 4, DataType.Write_DeviceDateTime.
        string dateTime = tempDateTime.Year.ToString("00") + @"-" + tempDateTime.Month.ToString("00") + @"-" + tempDateTime.Day.ToString("00") + @"T" + tempDateTime.Hour.ToString("00")
            + @":" + tempDateTime.Minute.ToString("00") + @":" + tempDateTime.Second.ToString("00") + "Z";
        string dateTimeSend = @"{""PayloadType"":4,""DateTime"":""" + dateTime + @"""}";
LogFileManager.LogOut("Synchronize DateTime");
        StatusCrawl_AddText("Synchronize DateTime");
        // The wait target is set to the initialize wait, but the step increment below moves
        // Sequence on to the date-synchronize wait.
        WaitingForSequenceResponse = (int)SequenceOfEvents.DEVICE_WAIT_FOR_INITIALIZE;
        CurrentlyWaitingForResponse = true;
        ResponseReceived = false;
        ClockTimer_TenthsOfASecond = -2;
        serialPort.Write(dateTimeSend);
        Debug.Log("Sequence_DEVICE_DATE_SYNCHRONIZE()");
        Sequence_IncrementToNextFunction();
    }//Sequence_DEVICE_DATE_SYNCHRONIZE

    public void Sequence_DEVICE_WAIT_FOR_DATE_SYNCHRONIZE()
    {
LogFileManager.LogOut("Wait for response: Sync DateTime");
        StatusCrawl_AddText("Wait resp: Sync DateTime");
        Debug.Log("Sequence_WAIT_FOR_DATE_SYNCHRONIZE()");
        PreSequence = Sequence;// Keeps sequence from reinitializing next iteration
        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_WAIT_FOR_DATE_SYNCHRONIZE

    public void Sequence_DEVICE_READY()
    {
        LogFileManager.LogOut("Sequence_DEVICE_READY()");
        PreSequence = Sequence;// Keeps sequence from reinitializing next iteration
        Flag_DeviceReady = true;
        // Shows nothing to reconnect once the device is ready. It is shown again on disconnect.
        ConnectDevice.SetActive(false); // Cannot disconnect until a treatment has been started
        InitializeDeviceSettingValues();
        FillActiveFieldsWithDeviceValues();
        Serial_Firmware_Container.SetActive(true);
        // In the manufacturing app, a serial number of 0 starts the flashing frame around the
        // serial entry until a number is entered.
        if (CurrentDevice.iDeviceSerialNum == 0 && Flag_IsManufacturingApp == true) // If device has never been stimulated
        {
            Flag_FlashingSerialNumberFrame = true;
        }
        if(CurrentlyDisplayingScreen == 3) PatientID_Container.SetActive(true); // show the container only if it's going to be displayed, clicking on a screen button should control it once available
        //ready the screen
        if (Flag_IsManufacturingApp == true)
        {
            VariableInputs_Container.SetActive(true);
            MeasuredData_Container.SetActive(true);
            Stimulation_Container.SetActive(true);
            PatientID_Container.SetActive(true);
        }
        Text_Status2.color = new Color(0, 0.6f, 0); // used to be green
        Text_Status2.text = "EarStim Device Ready";
        Debug.Log("Sequence_DEVICE_READY()");

        Sequence_IncrementToNextFunction();
    }// Sequence_DEVICE_READY

    public void Sequence_DEVICE_READ_MEASURED_DATA()
    {
        if (PreSequence != Sequence)
        {
            StatusCrawl_AddText("Reading Measured Data");
            LogFileManager.LogOut("Reading Measured Data");
        }
        PreSequence = Sequence;
    }// Sequence_DEVICE_READ_MEASURED_DATA

    public void Sequence_DEVICE_START_TREATMENT()
    {
        LogFileManager.LogOut("Sequence_DEVICE_START_TREATMENT()");
        if (Flag_DeviceReady == true)
        {
            // The patient folder is created once per entered patient ID. Entering a patient ID
            // clears Flag_PatientFolderFileCreated.
            if (Flag_PatientFolderFileCreated == false)
            {
                TreatmentsManager.instance.UpdatePatientNameFolder(CurrentDevice.iPatientID);                    
                Flag_PatientFolderFileCreated = true;                    
            }
            Flag_TreatmentRunning = true;
            Flag_TreatmentPaused = false;
            Text_Stimulating_Stopped.text = "Stimulating";
            ButtonStartLiteGreenBackground.SetActive(true); // Make game object active when treatment is running from user
            ButtonStartGreenTriangleLighter.SetActive(true);
            StatusCrawl_AddText("Starting Treatment");
            Sequence = (int)SequenceOfEvents.DEVICE_START_TREATMENT;
            Debug.Log("Sequence_DEVICE_START_TREATMENT()");
            // Payload 21 is DataType.Write_StartTreatment.
            string start_treatment = "{\"PayloadType\":21,\"Action\":\"START\"}";
            ClockTimer_TenthsOfASecond = -2;
            ResponseReceived = false;
            serialPort.Write(start_treatment);
            // The progress start time is taken after the start command is written.
            ProgressBarStartDateTime = DateTime.Now;
            Sequence_IncrementToNextFunction();
        }// if device ready
    }// Sequence_DEVICE_START_TREATMENT

    public void Sequence_DEVICE_TREATMENT_RUNNING()
    {
        // Formatted with hours and minutes, as Text_TimeElapsed. For example, 75.4 s shows
        // "00:01:15.4".
        TimeSpan elapsedTime = TimeSpan.FromMilliseconds(TotalMillisecondsDuration);
        string timeStr = elapsedTime.ToString(@"hh\:mm\:ss\.f");
        StatusCrawl_AddText("Treatment " + timeStr);
        if (PreSequence != Sequence)
        {
            LogFileManager.LogOut("Treatment " + timeStr);
        }
        PreSequence = Sequence;
        // Holds the sequence on this step, so each dispatch tick refreshes the status text until
        // the time limit is reached.
        Sequence = (int)SequenceOfEvents.DEVICE_TREATMENT_RUNNING; // loop back until treatment ends and ClickStop is clicked
        // Running time that reaches fDuration minutes ends the treatment here: the stop command is
        // sent and the done buttons are shown.
        if (TotalMillisecondsDuration >= CurrentDevice.fDuration * 60 * 1000)
        {
            Sequence = (int)SequenceOfEvents.DEVICE_STOP_TREATMENT;
            WhenDoneContainer.SetActive(true);
            Sequence_DEVICE_STOP_TREATMENT();
        }
    }// Sequence_DEVICE_TREATMENT_RUNNING

    public void Sequence_DEVICE_STOP_TREATMENT()
    {
        LogFileManager.LogOut("Sequence_DEVICE_STOP_TREATMENT()");
        Text_Stimulating_Stopped.text = "Stopped";

        LogFileManager.LogOut("Sequence_DEVICE_STOP_TREATMENT()");
        StatusCrawl_AddText("Clicked STOP");

        Debug.Log("Sequence_DEVICE_STOP_TREATMENT()");
        // Payload 23 is DataType.Write_StopTreatment.
        string stop_treatment = "{\"PayloadType\":23,\"Action\":\"STOP\"}";
        ClockTimer_TenthsOfASecond = -2;

        // Set directly rather than by increment, so ReadCompleteString treats the next line
        // received as the stop reply.
        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_STOPPED;
        ResponseReceived = false;
        serialPort.Write(stop_treatment);
    }//Sequence_DEVICE_STOP_TREATMENT

    public void Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED()
    {
        if (PreSequence != Sequence) {
            LogFileManager.LogOut("Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED()"); }
        PreSequence = Sequence;

        StatusCrawl_AddText("Treatment Stopped");

        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_STOPPED;

        // The flag is cleared before DeviceDisconnected runs so the next LateUpdate does not treat
        // the same disconnect again.
        if (serialPort.Flag_DeviceDisconnected == true)
        {
            LogFileManager.LogOut("serialPort.Flag_DeviceDisconnected=true");
            serialPort.Flag_DeviceDisconnected = false;
            DeviceDisconnected();
        }
    }//Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED

    public void Sequence_DEVICE_PAUSE_TREATMENT()
    {
        LogFileManager.LogOut("Sequence_DEVICE_PAUSE_TREATMENT()");
        // Does nothing unless a treatment is running on a ready device. A second press while
        // paused still advances the sequence.
        if (Flag_DeviceReady == true && Flag_TreatmentRunning == true)
        { // Check this before any actual action is to take place in the code
            if (Flag_TreatmentPaused == false)
            {
                Flag_TreatmentPaused = true;
                ButtonStartGreen.SetActive(false);
                ButtonPauseYellow.SetActive(true);
                ButtonStopRed.SetActive(false);
                LogFileManager.LogOut("Sequence_DEVICE_PAUSE_TREATMENT()");
                StatusCrawl_AddText("Request: Pause");
                Sequence = (int)SequenceOfEvents.DEVICE_PAUSE_TREATMENT;
                ResponseReceived = false;
                // Payload 24 is DataType.Write_PauseTreatment. START resumes the treatment.
                string pause_treatment = "{\"PayloadType\":24,\"Action\":\"PAUSE\"}";
                serialPort.Write(pause_treatment);
            }
            Debug.Log("Sequence_DEVICE_PAUSE_TREATMENT() Pause clicked");
            Sequence = (int)SequenceOfEvents.DEVICE_PAUSE_TREATMENT;
            ResponseReceived = false;
            // From DEVICE_PAUSE_TREATMENT (21), this moves to DEVICE_WAIT_FOR_TREATMENT_PAUSED
            // (22).
            Sequence_IncrementToNextFunction(); // Next Function is normally the response wait function
        }
    }// Sequence_DEVICE_PAUSE_TREATMENT

    public void Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED()
    {
        StatusCrawl_AddText("Treatment Paused");
        if (PreSequence != Sequence) {
            LogFileManager.LogOut("Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED()"); }
        PreSequence = Sequence;
        // Holds on the paused-wait step so each tick only refreshes the status.
        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_PAUSED; // loop back until treatment ends and ClickStop is clicked
    }// Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED

    public void Sequence_DEVICE_READ_TREATMENT_DATETIMES()
    {
        LogFileManager.LogOut("Sequence_DEVICE_READ_TREATMENT_DATETIMES()");
        StatusCrawl_AddText("Read DateTimes");
        Debug.Log("Sequence_DEVICE_READ_TREATMENT_DATETIMES()");
        // Payload 22 is DataType.Read_TreatmentDateTimes.
        string read_treatment_datetimes = "{\"PayloadType\":22}";
        ClockTimer_TenthsOfASecond = -2;
        ResponseReceived = false;
        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_DATETIMES;
        serialPort.Write(read_treatment_datetimes);
    }//Sequence_DEVICE_READ_TREATMENT_DATETIMES

    public void Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES()
    {
        Debug.Log("Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES()");
        if (PreSequence != Sequence) {
            LogFileManager.LogOut("Sequence_DEVICE_WAIT_FOR_TREAMENT_DATETIMES()"); }
        PreSequence = Sequence; // Keeps sequence from reinitializing next iteration
        StatusCrawl_AddText("DateTimes acknowledged");
        // Once the date-times are acknowledged, block reads start on the next tick.
        Sequence = (int)SequenceOfEvents.DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA;
    }// Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES

    public void Sequence_DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA()
    {
        LogFileManager.LogOut("Sequence_DEVICE_READ_TREATMENT_DATETIMES()");
        StatusCrawl_AddText("Read Next Block");
        Debug.Log("Sequence_DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA()");
        // Payload 26 is DataType.Read_NextBlockTreatmentData.
        string dev_read_next_response = "{\"PayloadType\":26}";
        ClockTimer_TenthsOfASecond = -2;

        ResponseReceived = false;
        Sequence = (int)SequenceOfEvents.DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA;
        serialPort.Write(dev_read_next_response);
    }//Sequence_DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA

    public void Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA()
    {
        Debug.Log("Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA()");
        if (PreSequence != Sequence) {
            LogFileManager.LogOut("Sequence_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA()"); }
        PreSequence = Sequence; // Keeps sequence from reinitializing next iteration
        StatusCrawl_AddText("Next Block Received");
        // A reply containing "DONE" ends the block loop. Any other reply requests another block.
        if (ResponseString.Contains("DONE"))
        {
            Sequence = (int)SequenceOfEvents.DEVICE_READ_MEASURED_DATA; // message sent as last block of measurements saved
        }
        else
        {
            Sequence = (int)SequenceOfEvents.DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA; // go back and request another block
        }
    }//Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA

    private void LateUpdate()
    {
        UpdateCounter++;
        // Deselect and reselect are run as coroutines that wait one frame, so they act after the
        // input field's own handling in the current frame.
        if(FlagTriggerDeselectInputField == true)
        {
            FlagTriggerDeselectInputField = false;
            StartCoroutine(MoveTextEnd_NextFrame());
        }
        if (FlagTriggerSelectInputField == true)
        {
            FlagTriggerSelectInputField = false;
            StartCoroutine(SelectInputFieldText());
        }
        // Toggles the frame every 51 frames, so the blink rate depends on the frame rate.
        if (Flag_IsManufacturingApp == true && Flag_FlashingSerialNumberFrame == true)
        {
            FrameCounter_FlashingSerialFrame++;
            if (FrameCounter_FlashingSerialFrame > 50)
            {
                FrameCounter_FlashingSerialFrame = 0;
                if (SerialNumberFlashingFrame.activeInHierarchy == true) { SerialNumberFlashingFrame.SetActive(false); }
                else { SerialNumberFlashingFrame.SetActive(true); }
            }
        }
        // Blinks the patient ID frame in the clinical app until a valid patient ID is entered.
        if (Flag_FlashingPatientIdFrame == true && Flag_IsManufacturingApp==false)
        {
            FrameCounter_FlashingPatientIdFrame++;
            if (FrameCounter_FlashingPatientIdFrame > 50)
            {
                FrameCounter_FlashingPatientIdFrame = 0;
                if (PatientIdFrameFlashing.activeInHierarchy == true) { PatientIdFrameFlashing.SetActive(false); }
                else { PatientIdFrameFlashing.SetActive(true); }
            }
        }
        // A disconnect reported by the port overrides any running step: the UI is reset and the
        // search starts again after about 1.4 s.
        if (serialPort.Flag_DeviceDisconnected == true)
        {
            LogFileManager.LogOut("LateUpdate() serialPort.Flag_DeviceDisconnected == true");
            serialPort.Flag_DeviceDisconnected = false;
            DeviceDisconnected(); // Update UI
            // A value of -10 holds the next dispatch for roughly 1.4 s after the disconnect.
            ClockTimer_TenthsOfASecond = -10;
            PreSequence = 0;
            Sequence = (int)SequenceOfEvents.DEVICE_LIST_SEARCH;
            return;
        }
        if (Flag_TreatmentRunning == true && Flag_TreatmentPaused == false)
        {
            // Blinks the start triangle every 61 frames while running and not paused.
            Counter_GreenTriangleLighter++;
            if (Counter_GreenTriangleLighter > 60)
            {
                Counter_GreenTriangleLighter = 0;
                if (ButtonStartGreenTriangleLighter != null)
                {
                    if (ButtonStartGreenTriangleLighter.gameObject.activeSelf == true) { ButtonStartGreenTriangleLighter.gameObject.SetActive(false); }
                    else { ButtonStartGreenTriangleLighter.gameObject.SetActive(true); }
                }
            }
            // ResetVariablesForDisconnectOrStopMode leaves this at the year 2000 as a "not
            // started" marker. On the first running frame, the elapsed counters are re-seeded from
            // ProgressBarStartDateTime and elapsed time restarts from zero.
            DateTime temp = ProgressBarDurationDateTime.Date;

            if (temp.Year == 2000) {
                ProgressBarDurationDateTime = ProgressBarStartDateTime;
                TimeSpanDuration = ProgressBarStartDateTime.TimeOfDay;
                TotalMillisecondsDuration = 0;
            }
            // Elapsed time is the sum of frame deltas, not wall-clock time. It only grows while
            // running and not paused, so paused time is never counted.
            TimeSpan increment = TimeSpan.FromSeconds(Time.deltaTime);
            TimeSpanDuration = TimeSpanDuration + increment;
            TotalMillisecondsDuration = TotalMillisecondsDuration + increment.TotalMilliseconds;
            TimeSpan startTime = ProgressBarStartDateTime.TimeOfDay;
            TimeSpan oneDay = new TimeSpan(24, 0, 0);
            double dayInMilliseconds = oneDay.TotalMilliseconds;

            // This value is computed here but nothing below reads it. Display and percentage both
            // use TotalMillisecondsDuration.
            double NetTotalMillisecondsElapsed = TotalMillisecondsDuration - startTime.TotalMilliseconds;
            if (NetTotalMillisecondsElapsed < 0)
            {
                NetTotalMillisecondsElapsed = NetTotalMillisecondsElapsed + dayInMilliseconds;
            }

            TimeSpan elapsedTime = TimeSpan.FromMilliseconds(TotalMillisecondsDuration);
            Text_TimeElapsed.text = elapsedTime.ToString(@"hh\:mm\:ss\.f");

            // Percentage = elapsed seconds / (duration seconds / 100). Example: fDuration 40 gives
            // 2400 s, so 600 s elapsed shows 25%. An fDuration of 0 makes the divisor 0.
            float totalSeconds = CurrentDevice.fDuration * 60; // convert to seconds
            float currentSeconds = (float)(TotalMillisecondsDuration/1000.0f);
            ProgressBarPercentage = currentSeconds / (totalSeconds / 100.0f); // get total seconds per percent
            Text_Percent.text = ProgressBarPercentage.ToString("##0.#") + "%";
            // Counts down the seconds left of the treatment. With fDuration 40, at 72.3 s elapsed
            // this shows 2328.
            int secondsLeft = (int)totalSeconds - (int)elapsedTime.TotalSeconds;
            Text_Stimulating_Stopped.text = "Stimulating " + secondsLeft.ToString();
            // The bar is only pushed when the value changes, which avoids redrawing it every
            // frame.
            if (ProgressBarPercentage != PreProgressBarPercentage)
            {
                ProgressBar.BarValue = ProgressBarPercentage;
                PreProgressBarPercentage = ProgressBarPercentage;
            }
        }
                
        // Steps run only when the tenths-of-a-second clock has passed TenthsOfASecondDelay (3) and
        // more than four frames have run since the last step. Setting the clock to -2 therefore
        // holds the next step for about 0.6 s (-2 up to 4), setting it to 0 holds it for about 0.4
        // s, and setting it to -10 holds it for about 1.4 s.
        if ( (ClockTimer_TenthsOfASecond > TenthsOfASecondDelay)&&(UpdateCounter>4) )
        {
            ClockTimer_TenthsOfASecond = 0; // This is an automated timer which tracks how often automated sequences are triggered to either ask for a response or execute a command, should be moved to test on tablet
            UpdateCounter = 0;
            switch (Sequence)
            {
                case (int)SequenceOfEvents.DISCONNECTED:
                    // Resets to the first list entry and moves to DEVICE_LIST_SEARCH (1).
                    CurrentDevicelistNumberToTry = 0; PreSequence = 0; Sequence = (int)SequenceOfEvents.DEVICE_LIST_SEARCH;
                    break;
                case (int)SequenceOfEvents.DEVICE_LIST_SEARCH:
                    Sequence_DEVICE_LIST_SEARCH();
                    break;
                case (int)SequenceOfEvents.DEVICE_REQUEST_NAME: // Only executed on next iteration of exter Sequence_DEVICE_LIST_SEARCH() when the last port is found to have an active device
                    Sequence_DEVICE_REQUEST_NAME();// Doesn't set Sequence, the wait response will increment the sequence function number which is triggered on the next iteration of this same loop                    
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_NAME:
                    Sequence_DEVICE_WAIT_FOR_NAME();
                    break;
                case (int)SequenceOfEvents.DEVICE_EARSTIM_FOUND: // this is triggered/set as sequence by ReadCompleteString() when the device name EarStim is detected.
                    LogFileManager.LogOut("LateUpdate()  case DEVICE_EARSTIM_FOUND");
                    // Checked here too so a closed port skips the found step entirely and goes
                    // back to searching.
                    if(serialPort.SerialPortHandle == -1)
                    {
                        LogFileManager.LogOut("LateUpdate() SerialPortHandle = -1");
                        PreSequence = 0;
                        Sequence = (int)SequenceOfEvents.DEVICE_LIST_SEARCH;
                        return;
                    }
                    else
                    {
                        Sequence_DEVICE_EARSTIM_FOUND();
                    }
                    break;
                case (int)SequenceOfEvents.DEVICE_CONNECTED:
                    Sequence_DEVICE_CONNECTED();
                    break;
                case (int)SequenceOfEvents.DEVICE_GET_FIRMWARE:
                    Sequence_DEVICE_GET_FIRMWARE();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_FIRMWARE:
                    Sequence_DEVICE_WAIT_FOR_FIRMWARE();
                    break;
                case (int)SequenceOfEvents.DEVICE_GET_DATE:
                    Sequence_DEVICE_GET_DATE();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_DATE:
                    Sequence_DEVICE_WAIT_FOR_DATE();
                    break;
                case (int)SequenceOfEvents.DEVICE_DATE_NOT_SET:
                    Sequence_DEVICE_DATE_NOT_SET();
                    break;
                case (int)SequenceOfEvents.DEVICE_REQUEST_SETTING_VALUES:
                    Sequence_DEVICE_REQUEST_SETTING_VALUES();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_SETTING_VALUES:
                    Sequence_DEVICE_WAIT_FOR_SETTING_VALUES();
                    break;
                case (int)SequenceOfEvents.DEVICE_REQUEST_INITIALIZE:
                    Sequence_DEVICE_REQUEST_INITIALIZE();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_INITIALIZE:
                    Sequence_DEVICE_WAIT_FOR_INITIALIZE();
                    break;
                case (int)SequenceOfEvents.DEVICE_DATE_SYNCHRONIZE:
                    Sequence_DEVICE_DATE_SYNCHRONIZE();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_DATE_SYNCHRONIZE:
                    Sequence_DEVICE_WAIT_FOR_DATE_SYNCHRONIZE();
                    break;
                case (int)SequenceOfEvents.DEVICE_READY:
                    Sequence_DEVICE_READY();
                    break;
                case (int)SequenceOfEvents.DEVICE_READ_MEASURED_DATA:
                    Sequence_DEVICE_READ_MEASURED_DATA();
                    break;
                case (int)SequenceOfEvents.DEVICE_START_TREATMENT:
                    Sequence_DEVICE_START_TREATMENT();
                    break;
                case (int)SequenceOfEvents.DEVICE_TREATMENT_RUNNING:
                    Sequence_DEVICE_TREATMENT_RUNNING();
                    break;
                case (int)SequenceOfEvents.DEVICE_STOP_TREATMENT:
                    Sequence_DEVICE_STOP_TREATMENT();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_STOPPED:
                    Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED();
                    break;
                case (int)SequenceOfEvents.DEVICE_PAUSE_TREATMENT:
                    Sequence_DEVICE_PAUSE_TREATMENT();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_PAUSED:
                    Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED();
                    break;
                case (int)SequenceOfEvents.DEVICE_READ_TREATMENT_DATETIMES:
                    Sequence_DEVICE_READ_TREATMENT_DATETIMES();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_DATETIMES:
                    Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES();
                    break;
                case (int)SequenceOfEvents.DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA:
                    Sequence_DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA();
                    break;
                case (int)SequenceOfEvents.DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA:
                    Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA();
                    break;
            }// switch (Sequence)
        }//if
        // Shows the live containers once after a patient ID is chosen and zeroes the progress bar.
        // Setting the flag here also blocks FillActiveFieldsWithDeviceValues from writing defaults
        // afterwards.
        if (Flag_PatientID_Selected == true && Flag_ActiveFieldsSetFromDeviceValues==false)
        {
            Flag_ActiveFieldsSetFromDeviceValues = true;
            VariableInputs_Container.SetActive(true);
            MeasuredData_Container.SetActive(true);
            Stimulation_Container.SetActive(true);
            Camera_Container.SetActive(true);
            ProgressBar.BarValue = 0; ProgressBarPercentage = 0;
        }
    }// LateUpdate

    /// <summary>
    /// Called with each complete line read from the port. The checks below run in order, and each
    /// handler can change Sequence. As a result, one received string can satisfy a later check in
    /// the same call and drive more than one step. Reordering these blocks changes which steps a
    /// single reply advances.
    /// </summary>
    public void ReadCompleteString(object data)
    {
        ReadResponse++;
        string str = data as string;
        LogFileManager.LogOut("ReadCompleteString() "+str);
        Debug.Log("ReadCompleteString() Response Received");
        ResponseReceived = true;
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_NAME)
        {
            if (str.Contains("EarStim"))
            {
                CurrentDeviceName = "EarStim";
                Sequence_DEVICE_WAIT_FOR_NAME();
            }
        }
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_FIRMWARE)
        {
            Debug.Log("DEVICE_WAIT_FOR_FIRMWARE Response: " + str);
            ResponseString = str;
            Sequence_DEVICE_WAIT_FOR_FIRMWARE();
        }
        // The date handler jumps to REQUEST_SETTING_VALUES, which sends the settings request and
        // advances to WAIT_FOR_SETTING_VALUES. The settings check below is an else, so it waits for
        // the next line, the settings reply, rather than taking the date string.
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_DATE)
        {
            Debug.Log("DEVICE_WAIT_FOR_DATE Response: " + str);
            ResponseString = str;
            CurrentDeviceDate = str;
            Sequence_DEVICE_WAIT_FOR_DATE();
        }
        else if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_SETTING_VALUES)
        {
            Debug.Log("Sequence_DEVICE_WAIT_SETTING_VALUES Response: " + str);
            ResponseString = str;
            Sequence_DEVICE_WAIT_FOR_SETTING_VALUES();
        }
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_INITIALIZE)
        {
            Debug.Log("DEVICE_WAIT_FOR_INITIALIZE Response: " + str);
            ResponseString = str;
            // The labels read keys from the initialize reply. Missing keys leave an empty label
            // apart from the appended unit.
            string temp = GetValueFromJSON("iFirmwareVersion"); Text_FirmwareVersion.text = temp;
            temp = GetValueFromJSON("iDeviceSerialNum"); Text_Serial.text = temp;
            temp = GetValueFromJSON("fReadBatteryStatus"); Text_BatteryStatus.text = temp+"%";
            temp = GetValueFromJSON("fVoltageSensed"); Text_OutputVoltage.text = temp + " v";
            temp = GetValueFromJSON("fCurrentSensed"); Text_Current.text = temp + " ma";
            Sequence_DEVICE_WAIT_FOR_INITIALIZE();
        }
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_DATE_SYNCHRONIZE)
        {
            Debug.Log("DEVICE_WAIT_FOR_DATE_SYNCHRONIZE Response: " + str);
            ResponseString = str;
            Sequence_DEVICE_WAIT_FOR_DATE_SYNCHRONIZE();
        }
        if (Sequence == (int)SequenceOfEvents.DEVICE_TREATMENT_RUNNING)
        {
            Debug.Log("DEVICE_TREATMENT_RUNNING Response: " + str);
            ResponseString = str;
            Sequence_DEVICE_TREATMENT_RUNNING();
        }
        // After the stop reply, the wait handler runs and then the reset. The reset clears the
        // running and paused flags and zeroes the progress bar.
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_STOPPED)
        {
            LogFileManager.LogOut("received response: DEVICE_WAIT_FOR_TREATMENT_STOPPED)");
            Debug.Log("DEVICE_WAIT_FOR_TREATMENT_STOPPED Response: " + str);
            ResponseString = str;
            Sequence_DEVICE_WAIT_FOR_TREATMENT_STOPPED();
            ResetVariablesForDisconnectOrStopMode();
        }
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_PAUSED)
        {
            Debug.Log("DEVICE_WAIT_FOR_TREATMENT_PAUSED Response: " + str);
            ResponseString = str;
            Sequence_DEVICE_WAIT_FOR_TREATMENT_PAUSED();

        }
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA)
        {
            Debug.Log("DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA Response: " + str);
            ResponseString = str;
            Sequence_DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA();
        }
        if (Sequence == (int)SequenceOfEvents.DEVICE_WAIT_FOR_TREATMENT_DATETIMES)
        {
            Debug.Log("DEVICE_WAIT_FOR_TREATMENT_DATETIMES Response: " + str);
            ResponseString = str;
            Sequence_DEVICE_WAIT_FOR_TREATMENT_DATETIMES();
        }
        Debug.Log("ReadCompleteString() "
            +"CurrentlyWaitingForResponse=" + CurrentlyWaitingForResponse 
            +", ResponseReceived=" + ResponseReceived + ", Sequence=" + Sequence + ", CurrentDeviceName=" + CurrentDeviceName);
        Debug.Log("Sequence = " + Sequence + ", Response: " + str);
    }// ReadCompleteString

    /// <summary>
    /// Returns everything after the first occurrence of value. It returns null when either string
    /// is null or empty, or when value is not found.
    /// </summary>
    public static string TextFollowing(string searchTxt, string value)
    {
        if (!(string.IsNullOrEmpty(searchTxt) || string.IsNullOrEmpty(value)))
        {
            var stringPos = searchTxt.IndexOf(value);
            if (stringPos > -1)
            {
                var followingStringPos = stringPos + value.Length;
                if (followingStringPos <= searchTxt.Length)
                {
                    return searchTxt.Substring(followingStringPos);

                }
            }
        }
        return null;
    }//TextFollowing

    /// <summary>
    /// Returns the text after the first tab that follows the key, up to the next comma. Example: a
    /// response containing iDeviceSerialNum, a quote, a colon, a tab and "42,..." yields "42". The
    /// result is empty when the key is missing, when the key starts the string, when no tab follows
    /// it, or when no comma follows the value.
    /// </summary>
    public string GetValueFromJSON(string substring)
    {
        string retVal = "";
        if (ResponseString.Contains(substring) && ResponseString.IndexOf(substring) != 0)
        {
            string subString = TextFollowing(ResponseString, substring);
            Debug.Log(subString);
            // Values are expected to sit after a tab that follows the key. A response formatted
            // without tabs yields an empty result.
            subString = TextFollowing(subString, "\t");
            if (subString == null)
            {
                return retVal;
            }
            if (subString.Contains(","))
            {
                subString = subString.Split(',')[0];
                retVal = subString;
            }
            else if (subString.Contains("\t"))
            {
                subString = subString.Split(',')[0];
                retVal = subString;
            }
        }
        return retVal;
    }// GetValueFromJSON

    public void LogConnectedDeviceList()
    {
        LogFileManager.LogOut(@"LogConnectedDeviceList()");
        foreach (var device in SerialPortUtility.SerialPortUtilityPro.GetConnectedDeviceList(serialPort.OpenMethod))
        {
            Debug.Log($"VendorID:{device.Vendor} DeviceName:{device.SerialNumber}");
            LogFileManager.LogOut($"VendorID:{device.Vendor} DeviceName:{device.SerialNumber} Port:{device.PortName}");
        }
    }// LogConnectedDeviceList

    public void InputField_OnValueChanged(string str)
    {
        // The clinical app always highlights the patient ID field. The manufacturing app
        // highlights the field named by str, which must be an active GameObject name.
        if (Flag_IsManufacturingApp == false)
        {
            InputField_PatientID.textComponent.color = new Color(0.78f, 0.43f, 0.0f);
            InputField_PatientID.selectionColor = new Color32(168, 206, 255, 192);
            InputField_PatientID.ActivateInputField();
            theLastInputField = InputField_PatientID;
            FlagTriggerSelectInputField = true;
            InputField_PatientID.Select();
        }
        else
        {
            GameObject InputField_go;
            InputField_go = GameObject.Find(str);
            InputField InputFieldToSet = InputField_go.GetComponent<InputField>();

            InputFieldToSet.textComponent.color = new Color(0.78f, 0.43f, 0.0f);
            InputFieldToSet.selectionColor = new Color32(168, 206, 255, 192);
            InputFieldToSet.ActivateInputField();
            theLastInputField = InputFieldToSet;
            FlagTriggerSelectInputField = true;
            InputFieldToSet.Select();
        }
    }//InputField_OnValueChanged

    public void DetectAndLoadPatientJPG()
    {
        LogFileManager.LoadPatientJPG_ToCameraTexture();
    }//DetectAndLoadPatientJPG

    public void InputField_OnEndEdit(string str)
    {
        GameObject InputField_go = null;

        try
        {
             InputField_go = GameObject.Find(str);
        }
        catch
        {
            Debug.Log("error finding gameobject: " + str + " , may not be active");
            LogFileManager.LogOut("error finding gameobject: " + str + " , may not be active");
        }
        if (InputField_go == null) // Find returns null, rather than throwing, for an inactive or misnamed object
        {
            LogFileManager.LogOut("error finding gameobject: " + str + " , may not be active");
            return;
        }

        InputField InputFieldToSet = InputField_go.GetComponent<InputField>();
        Text textText = InputFieldToSet.GetComponent<Text>();

        string str2 = InputFieldToSet.text; // entered by user

        int myInt = 0;
        float myFloat = 0.0f;
        string temp = "";
        bool InputNullValuesErrorFlag=false;
        bool NegativeNumberFlag=false;

        // Read what exists in the input field input area
        if (str[0] == 'i')
        {
            // Only digits are kept, so "1a2b" becomes 12. A minus sign is not kept; it only marks
            // the input so that "-" alone is not treated as an empty entry.
            foreach (var ch in str2)
            {
                if (ch >= '0' && ch <= '9') temp += ch;
                if (ch == '-') NegativeNumberFlag = true; // Temporary to allow user to enter negative number in digit, later we'll convert to the minus number we want
            }
            if (temp == "")
            {
                if (NegativeNumberFlag == false)
                {
                    InputNullValuesErrorFlag = true; // no entries entered in field and user is just trying to deselect the active field
                }
            }
            else
            {
                // More digits than an Int32 holds are treated as no entry.
                if (Int32.TryParse(temp, out myInt) == false) { InputNullValuesErrorFlag = true; }
            }
        }
        else
        {
            foreach (var ch in str2)
            {
                // Digits and dots are kept. Two or more dots, such as "1.2.3", leave a string that
                // float.TryParse rejects, and it is treated as no entry.
                if ((ch >= '0' && ch <= '9') || ch == '.') temp += ch;
            }
            if (temp == "")
            {
                InputNullValuesErrorFlag = true;
            }
            else
            {
                if (float.TryParse(temp, out myFloat) == false) { InputNullValuesErrorFlag = true; }
            }
        }

        // An empty or unreadable entry leaves the field text untouched, and each field block below
        // then restores its own stored value.
        if (InputNullValuesErrorFlag == false) { InputFieldToSet.text = temp; }

        InputFieldToSet.selectionColor = new Color32(245, 245, 245, 255);
        InputFieldToSet.textComponent.color = Color.blue;

        // if InputField is PatientID_ViewPatientHistory
        if (str == "iPatientID_ViewPatientHistory")
        {
            if (InputNullValuesErrorFlag == false)
            {
                LogFileManager.LogOut("iPatientID_ViewPatientHistory entry good");
                iPatientID_ViewPatientHistory = myInt;
                { // format string	for display
                    // Splits the ID for display as two digits, a dash, and three digits. 12345
                    // becomes "12-345" and 999 becomes "00-999".
                    int iThousandsPart = myInt / 1000;
                    int iHundredsPart = myInt - (iThousandsPart * 1000);
                    LogFileManager.sCurrentlySelectedPatientID = iThousandsPart.ToString("00") + "-" + iHundredsPart.ToString("000");
                }
                // A valid history ID hides the startup screen and the tab area and opens the
                // patient history view.
                StartupScreen.gameObject.SetActive(false);
                ButtonManager.instance.Button_HistoryClicked();// Start viewing patient history
                if (Flag_IsManufacturingApp == false)
                {
                    DetectAndLoadPatientJPG();
                }
                TabArea.gameObject.SetActive(false);
            }
            else
            {
                InputFieldToSet.text = ""; // reset
            }
        }
        // if InputField is PatientID
        if (str == "iPatientID")
        {
            if (InputNullValuesErrorFlag == false)
            {
                Flag_PatientID_Selected = true;
                Flag_PatientFolderFileCreated = false; // the next treatment creates this patient's folder and file
                CurrentDevice.iPatientID = myInt;
                {
                    // Same split as the history field. The formatted text replaces what was typed,
                    // so the field shows "12-345" rather than "12345".
                    int iThousandsPart = myInt / 1000;
                    int iHundredsPart = myInt - (iThousandsPart * 1000);
                    string strTemp = iThousandsPart.ToString("00") + "-" + iHundredsPart.ToString("000");
                    InputFieldToSet.text = strTemp;
                    LogFileManager.sCurrentlySelectedPatientID = strTemp;
                }
                FillActiveFieldsWithDeviceValues(); // Show "Live Data" settings - Target Current, Duration, etc.
                if (Flag_IsManufacturingApp == false)
                {
                    DetectAndLoadPatientJPG();
                }

                Flag_FlashingPatientIdFrame = false;
                if (PatientIdFrameFlashing.activeInHierarchy == true) PatientIdFrameFlashing.SetActive(false);
            }
            else
            {
                // An empty patient ID un-selects the patient and restores the stored ID, which is
                // 0 when none was set.
                Flag_PatientID_Selected = false;
                InputFieldToSet.text = CurrentDevice.iPatientID.ToString(""); // reset
            }
        }
        // if InputField is TargetCurrent
        if (str == "fTargetCurrent")
        {
            if (InputNullValuesErrorFlag == false)
            {
                // Target current entered by hand is capped at 10.0 but has no lower bound.
                // Negative input cannot reach here because the minus sign is stripped.
                if (myFloat > 10.0) { myFloat = 10.0f; }
                CurrentDevice.fTargetCurrent = myFloat;
            }
            InputFieldToSet.text = CurrentDevice.fTargetCurrent.ToString("0.0");
        }// fTargetCurrent
        // if InputField is Frequency
        if (str == "fFrequency")
        {
            if (InputNullValuesErrorFlag == false)
            {
                CurrentDevice.fFrequency = myFloat;
            }
            else
            {
                // The manufacturing app shows one decimal place and the clinical app shows whole
                // numbers.
                if (Flag_IsManufacturingApp == false)
                {
                    InputFieldToSet.text = CurrentDevice.fFrequency.ToString("000");
                }
                else
                {
                    InputFieldToSet.text = CurrentDevice.fFrequency.ToString("000.0");
                }
            }
        }// fFrequency
        // if InputField is PulseWidth
        if (str == "fPulseWidth")
        {
            if (InputNullValuesErrorFlag == false)
            {
                CurrentDevice.fPulseWidth = myFloat;
            }
            else
            {
                if (Flag_IsManufacturingApp == false)
                {
                    InputFieldToSet.text = CurrentDevice.fPulseWidth.ToString("000");
                }
                else
                {
                    InputFieldToSet.text = CurrentDevice.fPulseWidth.ToString("000.0");
                }
            }
        }//fPulseWidth

        // if InputField is Duration
        if (str == "fDuration")
        {
            if (InputNullValuesErrorFlag == false)
            {
                CurrentDevice.fDuration = myFloat;
            }
            else
            {
                // Duration is restored as two digits, so 40 shows "40" and 5 shows "05".
                InputFieldToSet.text = CurrentDevice.fDuration.ToString("00");
            }
        }//fDuration

        // if InputField is DeviceSerialNum
        if (str == "iDeviceSerialNum")
        {
            // An empty entry changes nothing.
            if (InputNullValuesErrorFlag == false)
            {
                CurrentDevice.iDeviceSerialNum = myInt;
                Flag_FlashingSerialNumberFrame = false;
                SerialNumberFlashingFrame.SetActive(false);
                Stimulation_Container.SetActive(true);
                go_Text_Button_Start.SetActive(true);
                go_Text_Button_Pause.SetActive(true);
                go_Text_Button_Stop.SetActive(true);
            }
        }
        theLastInputField = InputFieldToSet;
        FlagTriggerDeselectInputField = true;
    }//InputField_OnEndEdit

    public void ButtonUp(string str)
    { // This moves as string until up to two decimal places are entered, overriden method to tackle
        GameObject InputField_go;
        InputField_go = GameObject.Find(str);
        InputField InputFieldToSet = InputField_go.GetComponent<InputField>();
        InputField_go = null;
        float myFloat = 0.0f;
        int myInt = 0;

        string tempStr = InputFieldToSet.text;
        string temp = "";
        foreach (var ch in tempStr)
        {
            if ((ch >= '0' && ch <= '9') || ch == '.') temp += ch;
        }
        // An empty or non-numeric field steps from 0.
        if (temp == null || temp == "") { temp = "0"; }

        // For integer fields, only the text is incremented here. The value is then parsed again by
        // InputField_OnEndEdit at the end.
        if (str[0] == 'i')
        {
            myInt = Int32.Parse(temp);
            myInt++;
            InputFieldToSet.text = myInt.ToString("###0");
        }
        else
        {
            myFloat = float.Parse(temp);

            // Steps are 0.5 below 2.0 and 0.1 from 2.0 upward, clamped to 0..10. Example: 1.8 goes
            // to 2.3, then to 2.4.
            if (myFloat < 2.0f) { myFloat = myFloat +0.5f; }
            else { myFloat = myFloat + 0.1f; }

            if (myFloat > 10.0) { myFloat = 10.0f; }
            if (myFloat < 0) { myFloat = 0.0f; }
            InputFieldToSet.text = myFloat.ToString("###0.00");
        }
        theLastInputField = InputFieldToSet;
        if (str == "fTargetCurrent")
        {
            CurrentDevice.fTargetCurrent = myFloat;
        }
        if (str == "iDeviceSerialNum")
        {
            CurrentDevice.iDeviceSerialNum = myInt;
            {// Take away flashing frame once serial number is entered
                Flag_FlashingSerialNumberFrame = false;
                SerialNumberFlashingFrame.SetActive(false);
            }
        }
        // Re-runs the normal end-of-edit path, so the stepped text is parsed and stored like a
        // typed entry.
        InputField_OnEndEdit(str); // "Click" done, set the value
    }// ButtonUp

    public void ButtonDown(string str)
    { // This moves as string until up to two decimal places are entered, overriden method to tackle
        GameObject InputField_go;
        InputField_go = GameObject.Find(str);
        InputField InputFieldToSet = InputField_go.GetComponent<InputField>();
        InputField_go = null;

        float myFloat = 0.0f;
        int myInt = 0;

        string tempStr = InputFieldToSet.text;
        string temp = "";
        foreach (var ch in tempStr)
        {
            if ((ch >= '0' && ch <= '9') || ch == '.') temp += ch;
        }
        if (temp == null || temp == "") { temp = "0"; }

        if (str[0] == 'i')
        {
            myInt = Int32.Parse(temp);
            myInt--;
            if (myInt < 0) { myInt = 0; }
            InputFieldToSet.text = myInt.ToString("###0");
        }
        else
        {
            myFloat = float.Parse(temp);
            // Going down, the half step also applies at exactly 2.0, so 2.0 goes to 1.5 rather
            // than 1.9. Values are clamped to 0..10.
            if (myFloat <= 2.0f) { myFloat = myFloat -0.5f; }
            else { myFloat = myFloat -0.1f; }

            if (myFloat > 10.0) { myFloat = 10.0f; }
            if (myFloat < 0) { myFloat = 0.0f; }
            InputFieldToSet.text = myFloat.ToString("###0.00");
        }
        theLastInputField = InputFieldToSet;
        if(str == "fTargetCurrent")
        {
            CurrentDevice.fTargetCurrent = myFloat;
        }
        if (str == "iDeviceSerialNum")
        {
            CurrentDevice.iDeviceSerialNum = myInt;
            {// Take away flashing frame once serial number is entered
                Flag_FlashingSerialNumberFrame = false;
                SerialNumberFlashingFrame.SetActive(false);
            }
        }
        // Same end-of-edit path as ButtonUp, so the stepped value is stored and the field is
        // re-formatted.
        InputField_OnEndEdit(str); // "Click" done, set the value
        
    }//ButtonDown

    /// <summary>
    /// The off button turns burst mode on (1) and swaps to the on button; the on button does the
    /// reverse.
    /// </summary>
    public void ButtonBurstOff_Clicked()
    {
        ButtonBurstOff.SetActive(false);
        ButtonBurstOn.SetActive(true);
        CurrentDevice.iBurstMode = 1;
    }//ButtonBurstOff_Clicked

    public void ButtonBurstOn_Clicked()
    {
        ButtonBurstOn.SetActive(false);
        ButtonBurstOff.SetActive(true);
        CurrentDevice.iBurstMode = 0;
    }//ButtonBurstOn_Clicked
    
    #region Coroutines    
    private IEnumerator MoveTextEnd_NextFrame()
    {
        // Yielding 0 resumes on the next frame.
        yield return 0; // Skip the frame in which this function is called.
        theLastInputField.MoveTextEnd(false); // Do what you need to do.
    }// MoveTextEnd_NextFrame

    private IEnumerator SelectInputFieldText()
    {
        yield return 0; // Skip the frame in which this function is called.
        theLastInputField.Select();
    }// SelectInputFieldText
    #endregion

    #region TextProcessingFunctions
    
    /// <summary>
    /// The first pass keeps leading hex digits and spaces up to the first other character. Its
    /// result is written to the console and then discarded. The returned value keeps the leading
    /// digits, spaces and '-' of str, so "   -10FFXXX" returns "   -10".
    /// </summary>
    public string StringConversion(string str)
    {
        string tempStr = string.Empty;

        foreach (char ch in str)
            if ((ch >= '0' && ch <= '9') || (char.ToUpperInvariant(ch) >= 'A' && char.ToUpperInvariant(ch) <= 'F') || ch == ' ')
                tempStr += ch;
            else
                break;

        Int32 iNum;
        if (System.Int32.TryParse(tempStr, System.Globalization.NumberStyles.HexNumber, null, out iNum))
            Console.WriteLine(string.Format("'{0}' --> '{1}' --> {2}", str, tempStr, iNum));

        tempStr = "";

        foreach (char ch in str)
            if ((ch >= '0' && ch <= '9') || ch == ' ' || ch == '-')
                tempStr += ch;
            else
                break;
        Int32 num;
        if (int.TryParse(tempStr, out num))
            Console.WriteLine(string.Format("'{0}' --> '{1}' --> {2}", str, tempStr, num));
        return tempStr;
    }// StringConversion

    #endregion

    /// <summary>
    /// The numeric values are the PayloadType numbers written in the JSON commands above, so
    /// existing numbers must not be renumbered.
    /// </summary>
    public enum DataType
    {
        Initialize_DeviceSettingValues = 0,
        Read_DeviceSettingValue = 1,
        Write_DeviceSettingValue = 2,
        Read_DeviceDateTime = 3,
        Write_DeviceDateTime = 4,
        Write_iPatientID = 5,
        Write_iDeviceSerialNum = 6,
        Write_iTimestampDelay = 7,
        Write_fVoltage = 8,
        Write_fFrequency = 9,
        Write_fPulseWidth = 10,
        Write_fDuration = 11,
        Write_fTargetCurrent = 12,
        Read_iPatientID = 13,
        Read_iDeviceSerialNum = 14,
        Read_iTimestampDelay = 15,
        Read_iFirmwareVersion = 16,
        Read_fVoltageSensed = 17,
        Read_fCurrentSensed = 18,
        Read_fReadBatteryStatus = 19,
        Read_EarstimIdentify = 20,
        Write_StartTreatment = 21,
        Read_TreatmentDateTimes = 22,
        Write_StopTreatment = 23,
        Write_PauseTreatment = 24,
        Write_ResumeTreatment = 25,
        Read_NextBlockTreatmentData = 26,
        Write_ClearTreatmentRecords = 27,
        Read_MeasuredData = 28,
        Write_SetShamMode = 29,
        Read_ErrorLog = 30,
        Write_ClearErrorLog = 31,
        Read_NextBlockTreatmentPauses = 32,
        Read_TreatmentByDateTime = 33,
        Read_NextBlockErrorLog = 34,
        UnknownCommand = 100
    }

    /// <summary>
    /// Serialised with JsonUtility, so only public fields are sent, in declaration order.
    /// Properties would be skipped.
    /// </summary>
    public class DeviceSettingValues
    {// variables within the brackets are json parsed from remote response, outside of brackets variables are local
        public DataType PayloadType;
        public Int32 iFirmwareVersion; // (READ-ONLY) 0 to 655350, firmware version will be year+month+revision, e.g., 2020 (year), 11 (month), 2 (revision) = 20201102;
        public Int32 iPatientID; // 0 - 99-999, Patient ID number (if device is set in upper or lower mode, only 6 will show)
        public Int32 iDeviceSerialNum; // 0 - 2-3333, Device Serial Number
        public Int32 iTimestampDelay;  // 10 - 60; The delay, in seconds, that the treatments are performed over as well as how often readings are taken. For example, 60 is every minute for one hour.
        // Device Inputs are the variables set by the device to generate output. Device calculates the closest output values to the output values below based on the input values 
        public float fVoltage; // (READ-ONLY) 0 to 3.0 Volts for standard generator; 0 to 5.0 Volts for upper/lower generator; Device programmed to match this voltage output with the signals below.
        public float fFrequency; // (READ-ONLY)  130 Hz for standard generator; 200Hz for upper/lower generator
        public float fPulseWidth; // (READ-ONLY) 100 uS for standard generator; 50uS for upper/lowe generator
        public float fDuration; // (READ-WRIT) 0 - 99 minutes; The device will operate until the Treatment Duration is complete. 
        public float fTargetCurrent; // (READ-ONLY) 0 to 3.0 mA for standard generator; 0 to 5.0 mA for upper/lower generator; Device programmed to match this output current with the signals below. If this cannot be done the device should output the nearest closest output to the numbers below.
        public Int32 iNumTreatmentRecords; // Number of stored treatment time blocks
        // Measured Values
        public float fVoltageSensed; // (READ-ONLY) 0 to 3.0 Volts for standard generator; 0 to 5.0 Volts for upper/lower generator; 64-bit float value with two decimal points, where the 0 to 3.0 is the actual measured regulated voltage. E.g., 1.4, 0.72, 3.0.
        public float fCurrentSensed; // (READ-ONLY) 0 to 3.0 mA for standard generator; 0 to 5.0 mA for upper/lower generator.
        public float fReadBatteryStatus; // (READ-ONLY) 0 to 100% where any value below 1% will trigger the app to alert the user. 64-bit float value with two decimal points, e.g., 78.12
        public string sEarstimIdentifier; // String value, returned from device to identify if this is an EarStim device type
        public Int32 iBurstMode;
    }// DeviceSettingValues

    public class TreatmentRecord
    {// Returned from remote device when read with DateTimes to identify one of many treatment records
        public DataType PayloadType;
        public Int32 TabletConnected; // to identify if a treatment is ongoing
        public float fTreatmentDuration;
        public float fReadBatteryStatusAtStart;
        public float fReadBatteryStatusAtEnd;
        public DateTime dateTime; // dateTime to identify this treatment record
        public Int32 iNumSamples;
        public TreatmentSamples[] TreatmentSamples; // 1-15 samples
        public TreatmentPauses[] TreatmentPauses; // pauses when the tablet app wasn't properly "Stopped" or the tablet battery migh have died
    }// TreatmentRecord

    public enum SampleTriggeredFrom
    {// check key inputs to see why timer is being sampled at this time
        TIMER_INITIATED = 0, USER_PRESSED_PLUS = 1, USER_PRESSED_MINUS = 2
    }

    public class TreatmentSamples
    { // Which button triggered this sample
        public SampleTriggeredFrom TriggeredFrom;
        public float fVoltageSensed;
        public float fCurrentSensed;
    }

    public enum TypeOfPause
    { // Which button triggered the pause
        USER_INTERRUPTION = 0, TABLET_PAUSE = 1
    }

    public class TreatmentPauses
    { // many pauses can be recorded in each block, notated by Datetimes
        public Int32 NumTreatmentPauses;
        public TypeOfPause TypeOfPause;
        public DateTime[] DateTimesPaused;
        public DateTime[] DateTimesResumed;
    }

    /// <summary>
    /// LateUpdate dispatches on these values and the steps advance with Sequence++. The numeric
    /// order is the handshake and treatment order, so inserting a value shifts every later step.
    /// </summary>
    public enum SequenceOfEvents
    {// choose progression of methods to drive through the LateUpdate() function
        DISCONNECTED = 0,
        DEVICE_LIST_SEARCH = 1,
        DEVICE_REQUEST_NAME = 2,
        DEVICE_WAIT_FOR_NAME = 3,
        DEVICE_EARSTIM_FOUND = 4,
        DEVICE_CONNECTED = 5,
        DEVICE_GET_FIRMWARE = 6,
        DEVICE_WAIT_FOR_FIRMWARE = 7,
        DEVICE_GET_DATE = 8,
        DEVICE_WAIT_FOR_DATE = 9,
        DEVICE_DATE_NOT_SET = 10,
        DEVICE_REQUEST_SETTING_VALUES = 11,
        DEVICE_WAIT_FOR_SETTING_VALUES = 12,
        DEVICE_REQUEST_INITIALIZE = 13,
        DEVICE_WAIT_FOR_INITIALIZE = 14,
        DEVICE_DATE_SYNCHRONIZE = 15,
        DEVICE_WAIT_FOR_DATE_SYNCHRONIZE = 16,
        DEVICE_READY = 17,
        DEVICE_READ_MEASURED_DATA = 18,
        DEVICE_START_TREATMENT = 19,
        DEVICE_TREATMENT_RUNNING = 20,
        DEVICE_PAUSE_TREATMENT = 21,
        DEVICE_WAIT_FOR_TREATMENT_PAUSED = 22,
        DEVICE_STOP_TREATMENT = 23,
        DEVICE_WAIT_FOR_TREATMENT_STOPPED = 24,
        DEVICE_READ_TREATMENT_DATETIMES = 25,
        DEVICE_WAIT_FOR_TREATMENT_DATETIMES = 26,
        DEVICE_READ_NEXT_BLOCK_TREATMENT_DATA = 27,
        DEVICE_WAIT_FOR_NEXT_BLOCK_TREATMENT_DATA = 28
    }// SequenceOfEvents
}//SPUPTestScriptSimple
