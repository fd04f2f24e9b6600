/*
 * Runs a patient-treatment app's screen panels, logging, preferences and data sync as Unity
 * components, each publishing itself through a static instance field set in Awake. LogFileManager
 * picks the per-platform data folder in PathAddress, which the photo loader and the sync also use.
 * It sends log lines both to a file and to an on-screen text. PreferencesManager and
 * TreatmentsManager read comma-separated "key, value" text files a few frames after start and
 * write default files when none exist. TreatmentsManager also uploads every subfolder of the data
 * folder over FTP, one step or one file per frame, so the progress bar can redraw between files.
 */
using System;
using System.Net;
using System.IO;   //Byte, BinaryReader, BinaryWriter, File, Path
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;
using TheraBytes.BetterUi;
using TMPro;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

/// <summary>
/// Switches between the device and history groups and holds the patient photo images
/// </summary>
public class ButtonManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; LogFileManager.LoadPatientJPG_ToCameraTexture reads the groups and images
    /// through it, so this component must have woken before a photo is loaded.
    /// </summary>
    public static ButtonManager instance;

    /// <summary>
    /// Which of these two groups is active decides which patient image
    /// LoadPatientJPG_ToCameraTexture fills.
    /// </summary>
    public GameObject GroupDevice;
    public GameObject GroupHistory;

    /// <summary>
    /// GameObjects that are shown when a photo is loaded and hidden again when the patient has no
    /// photo file.
    /// </summary>
    public GameObject ImageOfPatient640x480;
    public GameObject ImageOfPatient640x480b;

    /// <summary>
    /// Their sprites' textures are overwritten in place by the loaded JPG, so the same sprite
    /// objects stay in use.
    /// </summary>
    public Image drawImage640x480;
    public Image drawImage640x480b;

    void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Shows the history group and hides the device group, which also moves later photo loads to
    /// the second image.
    /// </summary>
    public void Button_HistoryClicked()
    {
        GroupHistory.SetActive(true);
        GroupDevice.SetActive(false);
    }

} //end class



/// <summary>
/// Chooses the data folder and log file path at wake-up and appends log text to that file and to a
/// scrolling on-screen view. It also holds static helpers for line counting, tolerant substrings,
/// JPG saving and loading a patient photo.
/// </summary>
public class LogFileManager : MonoBehaviour
{
    /// <summary>
    /// Static so that the static LogOut can reach the instance fields; while it is null, LogOut
    /// does nothing.
    /// </summary>
    public static LogFileManager instance;

    /// <summary>
    /// Data root ending in "/", chosen in Awake; TreatmentsManager uses it as the root of the sync
    /// and, on Windows, as the parent of patient folders. It stays null on platforms that Awake
    /// does not handle.
    /// </summary>
    public static string PathAddress;
    public string LogFile_PathName;
    public bool ClearLogFileEveryStart;

    /// <summary>
    /// Set in Awake and checked by LogOut, so nothing is logged until Awake has run.
    /// </summary>
    public bool FlagHaveSetInstance;

    public GameObject LogFileScrollView;
  
    public Text Text_LogFileView;
    /// <summary>
    /// Static copy of Text_LogFileView made in Awake, so static methods can append to the on-screen
    /// log.
    /// </summary>
    public static Text Text_StaticLogFileView;

    /// <summary>
    /// Used twice when building the photo path: as the folder name under PatientData and inside the
    /// file name.
    /// </summary>
    public static string sCurrentlySelectedPatientID;

    /// <summary>
    /// Static so the target sprite and texture last chosen are kept between calls; if neither group
    /// is active, the previous sprite is reused.
    /// </summary>
    static Sprite drawSprite;
    static Texture2D drawTexture;



    public void LogFileViewShow()
    {
        LogFileScrollView.gameObject.SetActive(true);
    }

    public void LogFileViewHide()
    {
        LogFileScrollView.gameObject.SetActive(false);
    }

    /// <summary>
    /// Appends one line to the on-screen text and then to the log file. Any exception from the file
    /// write is caught and shown in the on-screen text instead, so the caller never sees it.
    /// </summary>
    public static void LogOut(string contents)
    {

        // Checked outside the try because the catch block itself needs the instance's text view.
        if (instance == null) { return; }

        try
        {
            if (!instance.FlagHaveSetInstance) { return; }

            if (instance.LogFile_PathName == "")
            {
                Debug.Log("LogOut() error: no LogFile_PathName");
                return;
            }

            // The screen text is updated before the file write, so it still shows the line when
            // writing fails.
            Text_StaticLogFileView.text += contents + "\n";

            // OpenOrCreate keeps the existing contents and the seek to the end makes the write an
            // append. For example, after "A" and then "B", the file holds "A\nB\n".
            StreamWriter SW = new StreamWriter(new FileStream(instance.LogFile_PathName, FileMode.OpenOrCreate, FileAccess.Write));
            SW.BaseStream.Seek(0, SeekOrigin.End);
            SW.WriteLine(contents);
            SW.Flush();
            SW.Close();

        }
        catch
        {
            Text_StaticLogFileView.text += "Error, couldn't write to Log.txt, " + contents + "\n";

            return;
        }

    }

    /// <summary>
    /// Appends contents to the file at pathName, creating it if needed. Unlike LogOut, this method
    /// catches nothing, so IO errors reach the caller.
    /// </summary>
    public void ResultsOut(string pathName, string contents)
    {

        StreamWriter SW = new StreamWriter(new FileStream(pathName, FileMode.OpenOrCreate, FileAccess.Write));
        SW.BaseStream.Seek(0, SeekOrigin.End);
        SW.WriteLine(contents);
        SW.Flush();
        SW.Close();

    }

    /// <summary>
    /// Directory.CreateDirectory also creates missing parent folders and does nothing when the
    /// folder already exists.
    /// </summary>
    public static void CreateFolder(String filePath)
    {
        System.IO.Directory.CreateDirectory(filePath);
    }

    /// <summary>
    /// Order matters here: the instance, flag and static text view are set first, because LogOut
    /// and the path report below depend on them.
    /// </summary>
    void Awake()
    {
        instance = this;

        FlagHaveSetInstance = true;

        Text_StaticLogFileView = Text_LogFileView;

        // The log view starts hidden; LogFileViewShow opens it.
        LogFileViewHide();

       
        try
        {
            // Inside the editor the persistent data folder is used.
            if (Application.isEditor)
            {
                PathAddress = Application.persistentDataPath + "/";

                LogFile_PathName = PathAddress + "Log.txt";
            }
            else
            {
                var isWindows = Application.platform == RuntimePlatform.WindowsPlayer;
                var isAndroid = Application.platform == RuntimePlatform.Android;

                string localpath = System.Reflection.Assembly.GetExecutingAssembly().Location;   //current folder
                string rootpath = System.IO.Path.GetDirectoryName(localpath);

                // Preliminary path from the assembly location; it stays in use only on player
                // platforms other than the three handled below.
                LogFile_PathName = localpath + "Log.txt";

                if (isWindows)
                {
                    PathAddress = Application.persistentDataPath + "/";

                    LogFile_PathName = PathAddress + "Log.txt";
                }

                // On macOS players the data folder is Application.dataPath, while Windows and
                // Android use persistentDataPath.
                if (Application.platform == RuntimePlatform.OSXPlayer)
                {
                    PathAddress = Application.dataPath + "/";
                    LogFile_PathName = PathAddress + "Log.txt";
                }



                if (isAndroid)
                {
                    PathAddress = Application.persistentDataPath + "/";

                    LogFile_PathName = PathAddress + "Log.txt";
                }
            }

            // This is the only report of the chosen path that can appear before Start writes its
            // header to the file.
            Text_StaticLogFileView.text += "LogFile_PathName = " + LogFile_PathName + "\n";
        }
        catch { Debug.Log("Awake(): Error determining PathAddress"); }


    }


    /// <summary>
    /// Runs after every Awake, so LogFile_PathName is already set when the file is deleted and the
    /// header is written.
    /// </summary>
    void Start()
    {

        // The file is deleted before the header lines, so a cleared log begins with the separator
        // line.
        if (ClearLogFileEveryStart)
        {
            if (File.Exists(LogFile_PathName)) //delete and create the results file
                File.Delete(LogFile_PathName);
        }

        LogOut("#######################################################################\n");
        LogOut("LogFileManager: Start()  DateTime: " + (DateTime.Now).ToString() );
        LogOut("LogFile_PathName: " + LogFile_PathName +"\n");

    }



    /// <summary>
    /// Counts lines with ReadLine, so a final line without a newline still counts: "a\nb" gives 2,
    /// and an empty file gives 0. On any error it logs and returns the count reached so far, which
    /// is 0 if the file could not be opened.
    /// </summary>
    public static int DetermineNumlines(string filepath)
    {
        int numlines = 0;

        LogOut("DetermineNumlines");

        try
        {
            StreamReader SR = new StreamReader(new FileStream(filepath, FileMode.Open, FileAccess.Read));
            SR.BaseStream.Seek(0, SeekOrigin.Begin);

            string currentLine;
            while ((currentLine = SR.ReadLine()) != null)
            {
                numlines++;
            }
            SR.Close();
        }
        catch
        {
            LogOut("Error: AiLib.DetermineNumlines");
        }

        return numlines;
    }



    /// <summary>
    /// With handleIndexException false this is plain String.Substring and throws on bad ranges.
    /// Otherwise a negative length counts back from startIndex and the range is clipped to the
    /// string. For "abcdef": (4, -3) gives i1=1, i2=3 and returns "bcd"; (1, 10) is clipped to
    /// "bcdef"; (-2, 4) becomes "ab"; (7, 2) returns an empty string.
    /// </summary>
    public static String Substring(String val, int startIndex, int length, Boolean handleIndexException)
    {
        if (!handleIndexException) { return val.Substring(startIndex, length); }
        // A null or empty val is returned unchanged before any index math.
        if (String.IsNullOrEmpty(val)) return val;

        int i1;  //startIndex
        int i2;
        int len = val.Length;

        if (length < 0) //NEGATIVE VALUES
        {
            i1 = startIndex + length;
            i2 = -1 * length;
        }
        else
        {
            i1 = startIndex;
            i2 = length;
        }

        // check len negative
        if ((i1 + i2) < 0 || i1 > (len - 1)) { return String.Empty; }

        // A start before 0 is moved to 0 and the length is shortened by the part that was cut off.
        if (i1 < 0)
        {
            i2 = i1 + i2;
            i1 = 0;
        }

        // Math.Min stops the range at the end of the string.
        return val.Substring(i1, Math.Min(i2, len - i1));
    }



    /// <summary>
    /// ".jpg" is always appended, so filePath must be given without an extension. jpgQuality is
    /// passed to EncodeToJPG, where 1 to 100 is the usable range.
    /// </summary>
    public static void SaveTexture2DToFile(Texture2D tex, string filePath, int jpgQuality = 95)
    {
        File.WriteAllBytes(filePath + ".jpg", tex.EncodeToJPG(jpgQuality));
    }


    /// <summary>
    /// Loads PatientData/&lt;id&gt;/Photo_&lt;id&gt;.jpg under PathAddress into the texture of the
    /// visible group's image and shows that image. If the file is missing, the image is hidden
    /// instead. This needs ButtonManager.instance and PathAddress to be set already.
    /// </summary>
    public static void LoadPatientJPG_ToCameraTexture()
    {
        if (ButtonManager.instance.GroupDevice.gameObject.activeSelf)
        {
            ButtonManager.instance.ImageOfPatient640x480.gameObject.SetActive(true);
            drawSprite = ButtonManager.instance.drawImage640x480.sprite;
        }

        // Checked after the device group, so if both groups are active the history image is the
        // one filled.
        if (ButtonManager.instance.GroupHistory.gameObject.activeSelf)
        {
            ButtonManager.instance.ImageOfPatient640x480b.gameObject.SetActive(true);
            drawSprite = ButtonManager.instance.drawImage640x480b.sprite;
        }

        // The sprite's own texture is the target, so loading into it changes what the Image shows
        // without creating a new sprite.
        drawTexture = drawSprite.texture;

        string LoadFilename = "";


        LoadFilename = PathAddress;

        LoadFilename = LoadFilename + "PatientData/" +  sCurrentlySelectedPatientID;


        LoadFilename = LoadFilename + "/" + "Photo_" + sCurrentlySelectedPatientID + ".jpg";



        LogOut("LoadPatientJPG, LoadFilename: " + LoadFilename);


        if (File.Exists(LoadFilename) == true)
        {
            byte[] FileData = File.ReadAllBytes(LoadFilename);

            // LoadImage replaces the texture's size and pixels with the decoded JPG.
            ImageConversion.LoadImage(drawTexture, FileData);   //..this will get the Patient jpg into the drawTexture

            drawTexture.Apply(); //this show all the pixels updates

        }
        else //file doesn't exist, probably a new pt
        {
            // Only the image of the active group is hidden, which matches the one shown above.
            if (ButtonManager.instance.GroupDevice.gameObject.activeSelf)
            {
                ButtonManager.instance.ImageOfPatient640x480.gameObject.SetActive(false);
            }

            if (ButtonManager.instance.GroupHistory.gameObject.activeSelf)
            {
                ButtonManager.instance.ImageOfPatient640x480b.gameObject.SetActive(false);
            }
        }

    }




} //end class







/// <summary>
/// Used to save Preferences while program is open for startup next time
/// </summary>
public class PreferencesManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; other components reach the settings fields through this instance.
    /// </summary>
    public static PreferencesManager instance;

    /// <summary>
    /// Shared line buffer for the GetPreferences read loop.
    /// </summary>
    string currentLine;

    int frameCounter;
    int triggerCounter_SetAllButtonAttributes_afterGetPreferences;

    /// <summary>
    /// Set in Awake only for Android, Windows and macOS players; elsewhere the value set on the
    /// component is kept.
    /// </summary>
    public string PrefsFile_PathName;

    /// <summary>
    /// Default values; UpdatePreferences writes them when no file exists, and GetPreferences
    /// overwrites the ones found in the file.
    /// </summary>
    public int UserNum = 1;
    public int Duration = 20;

    public float Current = 3;
    public float Frequency = 130;
    public float PulseWidth = 100;

    void Awake()
    {
        instance = this;

        // Android players keep the file in persistentDataPath; desktop players keep it in
        // Application.dataPath.
        if (Application.platform == RuntimePlatform.Android)
        {
            PrefsFile_PathName = Application.persistentDataPath + "/" + "Preferences.txt";
        }

        if ( (Application.platform == RuntimePlatform.WindowsPlayer) || (Application.platform == RuntimePlatform.OSXPlayer))
        {
            PrefsFile_PathName = Application.dataPath + "/" + "Preferences.txt";

            Debug.Log("PrefsFile_PathName = " + PrefsFile_PathName);
        }
    }


    /// <summary>
    /// Reads the preferences file line by line and matches keys with a case-sensitive Contains. For
    /// example, "Current, 3.1" splits into "Current" and " 3.1", and Current becomes 3.1. If the
    /// file is missing, UpdatePreferences writes one with the current field values. A value that
    /// does not parse throws out of this method.
    /// </summary>
    public void GetPreferences()
    {
        FileStream PreferencesFile = null;

        if (File.Exists(PrefsFile_PathName))
        {
            PreferencesFile = new FileStream(PrefsFile_PathName, FileMode.Open, FileAccess.Read);

            if (null == PreferencesFile) { return; }

            using StreamReader SR = new StreamReader(PreferencesFile);  //closed also when a value can't be parsed
            SR.BaseStream.Seek(0, SeekOrigin.Begin);

            while ((currentLine = SR.ReadLine()) != null)       //loop until End Of File (EOF)
            {
                // Empty entries are dropped, so "Duration,,20" still yields args[1] = "20". Lines
                // with fewer than two parts are skipped.
                string[] args = currentLine.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);       //split on , this is set in this format: Preference, value1,value2,value3...

                // Keys are matched anywhere in the line, not only at its start, and several ifs
                // can match the same line.
                if (currentLine.Contains("User"))
                {
                    if (args.Length >= 2)
                        UserNum = Int32.Parse(args[1]);
                }

                if (currentLine.Contains("Duration"))
                {
                    if (args.Length >= 2)
                        Duration = Int32.Parse(args[1]);
                }

                // Parsing uses the invariant culture because values are written with a dot, and a
                // comma decimal would be split apart as a separate field.
                if (currentLine.Contains("Current"))
                {
                    if (args.Length >= 2)
                        Current = float.Parse(args[1], CultureInfo.InvariantCulture);
                }

                if (currentLine.Contains("Frequency"))
                {
                    if (args.Length >= 2)
                        Frequency = float.Parse(args[1], CultureInfo.InvariantCulture);
                }

                if (currentLine.Contains("Pulse Width"))
                {
                    if (args.Length >= 2)
                        PulseWidth = float.Parse(args[1], CultureInfo.InvariantCulture);
                }
            }
            SR.Close();

        }
        else
        {
             // No file yet: one is written with the field values, so the in-memory settings and
             // the file agree.
             Debug.Log("no Preferences.txt file found, need to create it, calling UpdatePreferences()");
             UpdatePreferences();
        }

    }


   /// <summary>
   /// Rewrites the whole file from the current fields, one "key, value" line each, in the format
   /// GetPreferences parses. Any exception is caught and only logged to the console.
   /// </summary>
   public void UpdatePreferences()
    {

        try
        {
            StreamWriter SW = new StreamWriter(new FileStream(PrefsFile_PathName, FileMode.Create, FileAccess.Write));  //Create empties a longer old file
            SW.BaseStream.Seek(0, SeekOrigin.Begin);

            SW.WriteLine("User, " + UserNum.ToString());
            SW.WriteLine("Duration, " + Duration.ToString());
            SW.WriteLine("Current, " + Current.ToString(CultureInfo.InvariantCulture));  //a dot on any device, the file is split on commas
            SW.WriteLine("Frequency, " + Frequency.ToString(CultureInfo.InvariantCulture));
            SW.WriteLine("Pulse Width, " + PulseWidth.ToString(CultureInfo.InvariantCulture));

            SW.Flush();
            SW.Close();

            Debug.Log("Preferences.txt created with defaults");
        }
        catch
        {
            Debug.Log("UpdatePreferences() error, perhaps sharing violoation due to calling twice in 1 frame");
        }

    }        


    /// <summary>
    /// frameCounter is 5 on only one frame, so the preferences are read once, after the first
    /// frames have run.
    /// </summary>
    void Update()
    {
        if (++frameCounter == 5) { GetPreferences(); }  //let's get our preferences early

    }


}




/// <summary>
/// Keeps the patient's treatment history and synchronizes patient data
/// </summary>
public partial class TreatmentsManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake so other components can reach the treatment history and the sync state through
    /// it.
    /// </summary>
    public static TreatmentsManager instance;

    /// <summary>
    /// Shared line buffer for the GetTreatments read loop.
    /// </summary>
    string currentLine;

    int frameCounter;
    int triggerCounter_SetAllButtonAttributes_afterGetPreferences;

    /// <summary>
    /// Fixed in Awake from PatientString and PatientNum. Changing PatientNum later does not change
    /// which file is read or written.
    /// </summary>
    public string TreatmentsFile_PathName;

    public string PatientString = "Patient";
    public int PatientNum = 1;
    public string TreatmentDate;
    public string TreatmentTime;
    public int Duration = 20;
    public float Current = 3;
    public float Frequency = 130;
    public float PulseWidth = 100;

    /// <summary>
    /// Parallel lists filled by GetTreatments in file order. Index k describes the k-th treatment
    /// block only while every block has all six value lines.
    /// </summary>
    public List<string> TreatmentDateList = new List<string>();
    public List<string> TreatmentTimeList = new List<string>();
    public List<int> DurationList = new List<int>();
    public List<float> CurrentList = new List<float>();
    public List<float> FrequencyList = new List<float>();
    public List<float> PulseWidthList = new List<float>();

    /// <summary>
    /// Number of "End Treatment Block" lines seen by the last GetTreatments call.
    /// </summary>
    public int NumTreatmentsInHistory;

    public bool FlagUploadToCloud;
    public Image Image_PatientTreatmentSync;
    public Text Text_PatientTreatmentSync;

    /// <summary>
    /// Sync state run by Update: 0 idle, 1 check the network, 2 show status, 3 create the remote
    /// PatientData folder, 4 list local folders, 5 upload one file per frame, 99 finished. Errors
    /// reset it to 0.
    /// </summary>
    public int PatientTreatmentSync;

    /// <summary>
    /// Reset on each sync start and increased after every successful file upload.
    /// </summary>
    public int NumFilesUploaded;


    public ProgressBar ProgressBar;

    public Text Text_PleaseWait;

    public string SyncFtp_Server = "ftp.records.example";  //patient data sync server, host[:port]
    public string UploadFtp_Address = "ftp://ftp.uploads.example/data";  //where UploadFile puts the treatments file

    /// <summary>
    /// Paths built by UpdatePatientNameFolder: the platform root, the patient folder ending in "/",
    /// and the session file inside it.
    /// </summary>
    string PatientFolderPath = "";
    string PatientFolderPathName = "";
    string PatientFolderPathName_filename = "";

    /// <summary>
    /// Local folder list for the current sync; folders[0] is the data root itself and is never
    /// uploaded. files is cached for the folder at iPreCurrentFolder.
    /// </summary>
    string[] folders;
    string[] files;

    /// <summary>
    /// Sync cursor: the folder index in folders and the file index in files, advanced by step 5.
    /// </summary>
    int iCurrentFolder = 0;
    int jCurrentFile = 0;

    /// <summary>
    /// Index of the folder whose files are cached. It is -1 at sync start so the first real folder
    /// is listed.
    /// </summary>
    int iPreCurrentFolder = -1;

    /// <summary>
    /// Last percentage sent to the progress bar, 0 to 100 in normal use.
    /// </summary>
    float ProgressBarPercentage = 1;
    float PreProgressBarPercentage = 0;

    /// <summary>
    /// Sets the instance, stamps the current date and time, and builds the treatments file path.
    /// With PatientNum 1 the file is "Patient001.txt"; D3 only pads, so 1234 gives
    /// "Patient1234.txt".
    /// </summary>
    void Awake()
    {
        instance = this;

        UpdateTreatmentDateTime();

        if (Application.platform == RuntimePlatform.Android)
        {
            TreatmentsFile_PathName = Application.persistentDataPath + "/" + PatientString + PatientNum.ToString("D3") + ".txt";
        }
        else
        {
            TreatmentsFile_PathName = Application.dataPath + "/" + PatientString + PatientNum.ToString("D3") +".txt";

            Debug.Log("TreatmentsFile_PathName = " + TreatmentsFile_PathName);
        }
    }

    /// <summary>
    /// Sends the whole treatments file to UploadFtp_Address with the FTP upload method. Exceptions
    /// are not caught here and reach the caller.
    /// </summary>
    public void UploadFile()
        {
            string url = UploadFtp_Address;
            string filePath = TreatmentsFile_PathName;

            using (WebClient client = new WebClient())
            {
                client.Credentials = new NetworkCredential("<UPLOAD_FTP_USER>", "<UPLOAD_FTP_PASSWORD>");
                client.UploadFile(url, WebRequestMethods.Ftp.UploadFile, filePath);
            }
        }


    static void FTP_FileUpload(string filename, string server, string username, string password, string initialPath)
    {
        FileInfo fi = new FileInfo(filename);
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create    ("ftp://" + server + "/" + Path.Combine( initialPath, fi.Name));
        request.Credentials = new NetworkCredential(username, password);
        request.KeepAlive = false;
        request.Method = WebRequestMethods.Ftp.UploadFile;
        request.UseBinary = true;
        // The declared length is the full file size, which the chunk loop below sends in full
        // before the stream is closed.
        request.ContentLength = fi.Length;
        int buffLength = 2048;
        byte[] buff = new byte[buffLength];     //big buff, 2048
        int contentLen;
        FileStream fs = fi.OpenRead();
        Stream strm = null;
        try
        {
            strm = request.GetRequestStream();
            // Read returns 0 only at end of file, so the loop ends once every byte has been
            // written.
            contentLen = fs.Read(buff, 0, buffLength);
            while (contentLen != 0)
            {
                strm.Write(buff, 0, contentLen);
                contentLen = fs.Read(buff, 0, buffLength);
            }
            strm.Close();
            fs.Close();

        }
        catch (Exception ex)
        {
            Debug.LogError("Error uploading file: " + ex.Message);
            fs.Close();
            if (strm != null) { strm.Close(); }
            throw;  //not uploaded, the caller stops the sync
        }

        Debug.Log("Upload successful.");
    }


    /// <summary>
    /// Creates one folder on the server. A 550 reply is taken as "folder already exists" and
    /// ignored, so calling this again for the same folder is harmless. Any other failure is
    /// rethrown.
    /// </summary>
    static void FTP_CreateFolder(string server, string username, string password, string folder)
    {
        FtpWebRequest request = (FtpWebRequest)WebRequest.Create("ftp://" + server + "/" + folder);
        request.Credentials = new NetworkCredential(username, password);
        request.KeepAlive = false;
        request.Method = WebRequestMethods.Ftp.MakeDirectory;
        try
        {
            request.GetResponse().Close();
        }
        catch (WebException ex)
        {
            // Without an FTP response, for example when the server cannot be reached, the error is
            // rethrown.
            FtpWebResponse response = ex.Response as FtpWebResponse;
            if (response == null || response.StatusCode != FtpStatusCode.ActionNotTakenFileUnavailable)
            {
                throw;
            }
            response.Close();  //550, folder already there
        }
    }


    /// <summary>
    /// Starts a sync from the beginning when none is running or the last one finished. Clicks
    /// during states 1 to 5 are ignored, so only one sync runs at a time.
    /// </summary>
    public void Clicked_PatientTreatmentSync()
    {

        if (PatientTreatmentSync == 0 || PatientTreatmentSync == 99)  //not running, or done: sync again
        {
            ProgressBar.gameObject.SetActive(true);

            NumFilesUploaded = 0;
            iCurrentFolder = 0;
            jCurrentFile = 0;

            // The cursors and the cached lists are reset, so a new sync lists the folders again
            // and uploads every file again.
            iPreCurrentFolder = -1;

            files = null;
            folders = null;

            PatientTreatmentSync = 1;
        }

    }


    /// <summary>
    /// Same behaviour as LogFileManager.CreateFolder: missing parents are created and an existing
    /// folder is left as is.
    /// </summary>
    public static void CreateFolder(String filePath)
    {
        System.IO.Directory.CreateDirectory(filePath);
    }

    /// <summary>
    /// Makes the folder Patient_&lt;id&gt; under the platform's data root and appends a session
    /// line to a new time-stamped text file inside it. For example, id 7 gives the folder
    /// "Patient_007/". On platforms not listed, the previous PatientFolderPath is kept, which
    /// starts empty and gives a relative path.
    /// </summary>
    public void UpdatePatientNameFolder(int iPatientID)
    {
        LogFileManager.LogOut("UpdatePatientNameFolder(sPatientID)");

        if (Application.platform == RuntimePlatform.Android)
        {
            PatientFolderPath = Application.persistentDataPath + "/"; 
        }

        if (Application.platform == RuntimePlatform.WindowsPlayer)
        {
            PatientFolderPath = LogFileManager.PathAddress;
        }

        if (Application.platform == RuntimePlatform.OSXPlayer)
        {
            PatientFolderPath = Application.dataPath + "/"; 
        }

        string sFolderName =  "Patient_" + iPatientID.ToString("D3");

        PatientFolderPathName = PatientFolderPath + sFolderName + "/";

        LogFileManager.LogOut("PatientFolderPathName: " + PatientFolderPathName);

        // The directory of a path ending in "/" is that folder itself, so this creates the patient
        // folder and any missing parents.
        new FileInfo(PatientFolderPathName).Directory.Create();


        // Date and time parts are not zero-padded, so names vary in length and two calls within
        // the same second write to the same file name.
        string s_time = (DateTime.Now).Year + "yr" + (DateTime.Now).Month + "mo" + (DateTime.Now).Day + "day_" +
            (DateTime.Now).Hour + "h" + (DateTime.Now).Minute + "m" + (DateTime.Now).Second; 

        PatientFolderPathName_filename = PatientFolderPathName + sFolderName + "_" + s_time + "s" + ".txt";
        LogFileManager.LogOut("PatientFolderPathName_filename: " + PatientFolderPathName_filename);

        // Opened in append mode, so a second call in the same second adds a line instead of
        // overwriting.
        StreamWriter file = new System.IO.StreamWriter(PatientFolderPathName_filename, true);

        file.WriteLine("Patient " + iPatientID.ToString("D3") + " session created " + s_time);

        file.Close();
    }


    public void UpdateTreatmentDateTime()
    {
        TreatmentDate = (DateTime.Now).ToShortDateString();
        TreatmentTime = (DateTime.Now).ToShortTimeString();
    }


    /// <summary>
    /// Rebuilds the six lists from the treatments file, adding one entry per matching line and
    /// counting end markers. "TreatmentDate, x" matches "Date" and "TreatmentTime, y" matches
    /// "Time". If the file is missing, UpdateTreatments writes sample data and calls back here. A
    /// value that fails to parse throws out of this method, and the using statement still closes
    /// the reader.
    /// </summary>
    public void GetTreatments()
    {
        int i = 0;

        FileStream TreatmentsFile = null;

        if (File.Exists(TreatmentsFile_PathName))
        {
            TreatmentsFile = new FileStream(TreatmentsFile_PathName, FileMode.Open, FileAccess.Read);

            using StreamReader SR = new StreamReader(TreatmentsFile);  //closed also when a value can't be parsed
            SR.BaseStream.Seek(0, SeekOrigin.Begin);

            // Lists are cleared only when the file exists, so a missing file never leaves them
            // half-filled from two sources.
            TreatmentDateList.Clear();
            TreatmentTimeList.Clear();

            DurationList.Clear();
            CurrentList.Clear();
            FrequencyList.Clear();
            PulseWidthList.Clear();

            while ((currentLine = SR.ReadLine()) != null)       //loop until End Of File (EOF)
            {
                string[] args = currentLine.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);       //split on , this is set in this format: Treatments, value1

                if (currentLine.Contains("Date"))
                {
                    if (args.Length >= 2)
                        TreatmentDateList.Add(args[1]);   
                }

                if (currentLine.Contains("Time"))
                {
                    if (args.Length >= 2)
                        TreatmentTimeList.Add(args[1]);
                }

                if (currentLine.Contains("Duration"))
                {
                    if (args.Length >= 2)
                        DurationList.Add(Int32.Parse(args[1]));
                }

                if (currentLine.Contains("Current"))
                {
                    if (args.Length >= 2)
                        CurrentList.Add(float.Parse(args[1], CultureInfo.InvariantCulture));
                }

                if (currentLine.Contains("Frequency"))
                {
                    if (args.Length >= 2)
                        FrequencyList.Add(float.Parse(args[1], CultureInfo.InvariantCulture));
                }

                if (currentLine.Contains("Pulse Width"))
                {
                    if (args.Length >= 2)
                        PulseWidthList.Add(float.Parse(args[1], CultureInfo.InvariantCulture));
                }

                // Each end marker completes one treatment; ten blocks give NumTreatmentsInHistory
                // = 10.
                if (currentLine.Contains("End Treatment Block"))
                {
                    i++;
                    NumTreatmentsInHistory = i;
                }

            }
            SR.Close();

        }
        else
        {
          Debug.Log("no PatientXXX.txt Treatments file found, need to create it, calling UpdateTreatments()");
          UpdateTreatments();
        }

    }


    /// <summary>
    /// Overwrites the treatments file with fixed sample blocks in the format GetTreatments expects,
    /// then reloads the lists from it. Any exception, including one from the reload, is caught and
    /// only logged.
    /// </summary>
    public void UpdateTreatments()
    {

        try
        {

            StreamWriter SW = new StreamWriter(new FileStream(TreatmentsFile_PathName, FileMode.Create, FileAccess.Write));  //Create empties a longer old file
            SW.BaseStream.Seek(0, SeekOrigin.Begin);

            // Each block is six "key, value" lines followed by the end marker, which is what
            // advances the treatment count.
            SW.WriteLine("TreatmentDate, 9/10/2023");
            SW.WriteLine("TreatmentTime, 1:02 PM");
            SW.WriteLine("Duration, 20");
            SW.WriteLine("Current, 3");
            SW.WriteLine("Frequency, 130");
            SW.WriteLine("Pulse Width, 100");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/11/2023");
            SW.WriteLine("TreatmentTime, 2:12 PM");
            SW.WriteLine("Duration, 30");
            SW.WriteLine("Current, 3.1");
            SW.WriteLine("Frequency, 129");
            SW.WriteLine("Pulse Width, 90");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/12/2023");
            SW.WriteLine("TreatmentTime, 3:22 PM");
            SW.WriteLine("Duration, 12");
            SW.WriteLine("Current, 3.2");
            SW.WriteLine("Frequency, 128");
            SW.WriteLine("Pulse Width, 94");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/13/2023");
            SW.WriteLine("TreatmentTime, 4:32 PM");
            SW.WriteLine("Duration, 14");
            SW.WriteLine("Current, 3.3");
            SW.WriteLine("Frequency, 131");
            SW.WriteLine("Pulse Width, 92");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/14/2023");
            SW.WriteLine("TreatmentTime, 5:42 PM");
            SW.WriteLine("Duration, 15");
            SW.WriteLine("Current, 3.4");
            SW.WriteLine("Frequency, 132");
            SW.WriteLine("Pulse Width, 95");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/15/2023");
            SW.WriteLine("TreatmentTime, 6:52 PM");
            SW.WriteLine("Duration, 16");
            SW.WriteLine("Current, 3.5");
            SW.WriteLine("Frequency, 133");
            SW.WriteLine("Pulse Width, 101");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/16/2023");
            SW.WriteLine("TreatmentTime, 7:00 PM");
            SW.WriteLine("Duration, 13");
            SW.WriteLine("Current, 3.3");
            SW.WriteLine("Frequency, 134");
            SW.WriteLine("Pulse Width, 107");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/17/2023");
            SW.WriteLine("TreatmentTime, 8:09 PM");
            SW.WriteLine("Duration, 18");
            SW.WriteLine("Current, 3.1");
            SW.WriteLine("Frequency, 135");
            SW.WriteLine("Pulse Width, 103");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/18/2023");
            SW.WriteLine("TreatmentTime, 9:06 PM");
            SW.WriteLine("Duration, 10");
            SW.WriteLine("Current, 3.2");
            SW.WriteLine("Frequency, 136");
            SW.WriteLine("Pulse Width, 102");
            SW.WriteLine("End Treatment Block..........");

            SW.WriteLine("TreatmentDate, 9/19/2023");
            SW.WriteLine("TreatmentTime, 10:01 PM");
            SW.WriteLine("Duration, 16");
            SW.WriteLine("Current, 3.0");
            SW.WriteLine("Frequency, 137");
            SW.WriteLine("Pulse Width, 101");
            SW.WriteLine("End Treatment Block..........");



            SW.Flush();
            SW.Close();

            // Reading back right away keeps the lists in step with the file just written.
            GetTreatments();

        }
        catch
        {
            Debug.Log("UpdateTreatments() error, perhaps sharing violoation due to calling twice in 1 frame");
        }

    }


    /// <summary>
    /// Converts a position into a percentage for the bar: (1, 10) gives 1 / 0.1 = 10, and (3, 4)
    /// gives 75.
    /// </summary>
    private void SetProgressBar(float currentvalue, float maxvalue)  //currentvalue and maxvalue are in float to allow float divides!!!
    {
        ProgressBarPercentage = currentvalue / (maxvalue / 100.0f);

        ProgressBar.BarValue = ProgressBarPercentage;

    }



    /// <summary>
    /// Loads the treatments once on frame 10, after the preferences on frame 5. It then advances
    /// the sync by at most one state, or uploads one file, per frame, so the UI can redraw between
    /// steps. State 99 matches no branch, so a finished sync stays idle until the next click.
    /// </summary>
    void Update()
    {
        if (++frameCounter == 10) { GetTreatments(); }  //let's get our treatments early


        if (PatientTreatmentSync > 0)
        {
            // Shows the bar at 10% and a yellow light. With no network, the sync stops at once
            // with a red light and returns to 0.
            if (PatientTreatmentSync == 1)   //prep to synchronize, display status
            {

                ProgressBar.gameObject.SetActive(true);

                Text_PleaseWait.gameObject.SetActive(true);
                SetProgressBar(1, 10);  //to show progress to user

                Image_PatientTreatmentSync.color = new Color(0.9f, 0.9f, 0f);  //yellow

                if (Application.internetReachability == NetworkReachability.NotReachable)
                {
                    Image_PatientTreatmentSync.color = new Color(1f, 0f, 0f);

                    PatientTreatmentSync = 0;  //bail all the way out, restart on next click

                    Debug.Log("Error. Check internet connection!");
                    Text_PatientTreatmentSync.text = "No\nInternet\nConnection";
                }
                else
                {
                    PatientTreatmentSync = 2;
                }
            }

            else
            if (PatientTreatmentSync == 2)
            {
                // A separate frame for the status text, so it is drawn before the blocking FTP
                // call in state 3.
                LogFileManager.LogOut("TreatmentsManager: internet connectivity detected");

                Text_PatientTreatmentSync.text = "Synchronizing\nPatient\nTreatments";
 
                PatientTreatmentSync = 3;
            }

            else
            if (PatientTreatmentSync == 3)
            {

                try
                {
                    // Makes sure the remote root folder exists before any uploads. Failure stops
                    // the sync with a red light.
                    FTP_CreateFolder(SyncFtp_Server, "<SYNC_FTP_USER>", "<SYNC_FTP_PASSWORD>", "PatientData");
                    PatientTreatmentSync = 4;
                }
                catch
                {
                    LogFileManager.LogOut("TreatmentsManager: Error FTP_CreateFolder");
                    Image_PatientTreatmentSync.color = new Color(1f, 0f, 0f);

                    PatientTreatmentSync = 0;  //bail all the way out, restart on next click

                    Text_PatientTreatmentSync.text = "Error\nCreating\nFolder";
                }

            }

            else
            if (PatientTreatmentSync == 4)
            {
                try
                {
                    // Lists every local folder below the data root, at any depth.
                    folders = Directory.GetDirectories(LogFileManager.PathAddress, "*", SearchOption.AllDirectories);
                    // Sorting fixes the upload order across runs and file systems.
                    Array.Sort(folders, StringComparer.Ordinal);  //the same order whatever the file system lists
                    folders = folders.Prepend(LogFileManager.PathAddress).ToArray();  //folders[0] is the data folder itself, its files are not uploaded

                    // For 4 folders including the root, the bar starts at (0 + 1) of 4, which is
                    // 25%.
                    SetProgressBar(iCurrentFolder + 1, folders.Length);  //add 1 so bar won't complete too early

                    PatientTreatmentSync = 5;
                }
                catch
                {
                    LogFileManager.LogOut("TreatmentsManager: Error GetDirectories");

                    Image_PatientTreatmentSync.color = new Color(1f, 0f, 0f);

                    PatientTreatmentSync = 0;  //bail all the way out, restart on next click
                    Text_PatientTreatmentSync.text = "Error\nGetting\nDirectories";
                }
            }

            else
            if (PatientTreatmentSync == 5)
            {
                // Each pass uploads at most one file and then returns, so a folder of n files
                // takes n frames. A folder with no files costs one frame.
                try
                {
                    if (folders.Length > 0)
                    {
                        // Index 0 is the data root. Its branch below only moves the cursor to the
                        // first subfolder.
                        if (iCurrentFolder > 0)
                        {
                            // The remote folder is named after the last segment of the local path,
                            // under PatientData.
                            string sFileName = Path.GetFileName(folders[iCurrentFolder]);
                            string sFtpTarget = "PatientData" + "/" + sFileName;

                            // Called on every pass, even for later files in the same folder,
                            // because a 550 reply for an existing folder is ignored.
                            FTP_CreateFolder(SyncFtp_Server, "<SYNC_FTP_USER>", "<SYNC_FTP_PASSWORD>", sFtpTarget);

                            string sThisFolder = LogFileManager.PathAddress + sFileName;

                            // The file list is read once per folder and reused until
                            // iCurrentFolder changes.
                            if (iPreCurrentFolder != iCurrentFolder)  //to save time, only call GetFiles() on new folder
                            {
                                iPreCurrentFolder = iCurrentFolder; //to save time, only call GetFiles() on new folder

                                files = Directory.GetFiles(folders[iCurrentFolder]);
                            }
                            SetProgressBar(iCurrentFolder + 1, folders.Length);

                            if (files.Length > 0)
                            {
                                // An upload error throws into the catch below, which ends the
                                // sync. Files already sent are sent again on the next sync.
                                FTP_FileUpload(files[jCurrentFile], SyncFtp_Server, "<SYNC_FTP_USER>", "<SYNC_FTP_PASSWORD>", sFtpTarget);
                                NumFilesUploaded += 1;

                                // After the last file of a folder the file cursor resets and the
                                // folder cursor advances. The sync finishes when no folders are
                                // left, and otherwise continues next frame.
                                if (++jCurrentFile >= files.Length)
                                {
                                    jCurrentFile = 0;

                                    if (++iCurrentFolder >= folders.Length)
                                    {
                                        PatientTreatmentSync = 99;  //we're done
                                    }
                                    else
                                        return;  //continue back to upload next file to give Android a chance to update the UI progress bar
                                }
                                else
                                    return;  //continue back to upload next file to give Android a chance to update the UI progress bar
                            }
                            else //files.Length == 0, so move on to next term directory
                            {
                                // An empty folder is skipped in one frame, and the sync ends if it
                                // was the last one.
                                jCurrentFile = 0;
                                iCurrentFolder += 1;
                                SetProgressBar(iCurrentFolder + 1, folders.Length);

                                if (iCurrentFolder >= folders.Length)
                                {
                                    PatientTreatmentSync = 99;  //we're done
                                }
                                else
                                    return;  //continue back to upload next file to give Android a chance to update the UI progress bar
                            }

                        }
                        else    //iCurrentFolder is 0 here, so skip uploading files, just go to next file
                        {
                            // Setting iPreCurrentFolder to 0 keeps it different from the next
                            // index, so folder 1's files are listed. With only the root in
                            // folders, the sync finishes here with nothing uploaded.
                            jCurrentFile = 0;
                            iPreCurrentFolder = iCurrentFolder; ; //to save time, only call GetFiles() on new folder
                            iCurrentFolder += 1;
                            if (iCurrentFolder >= folders.Length)
                            {
                                PatientTreatmentSync = 99;  //we're done, no subfolders
                            }
                            else
                                SetProgressBar(iCurrentFolder, folders.Length-1);
                        }
                    }

                }
                catch
                {
                    // Any failure in this state, such as listing files, creating a remote folder
                    // or uploading, ends the sync with a red light; the next click restarts it
                    // from the first folder.
                    LogFileManager.LogOut("TreatmentsManager: Error uploading files!");
                    Image_PatientTreatmentSync.color = new Color(1f, 0f, 0f);

                    PatientTreatmentSync = 0;  //bail all the way out, restart on next click
                    Text_PatientTreatmentSync.text = "Error\nUploading\nFiles";
                }


                // Reached only on the frame the sync finishes, because the continue paths return
                // earlier. It hides the wait text, turns the light green and fills the bar to
                // 100%.
                if (PatientTreatmentSync == 99)  //we're done
                {
                    Text_PleaseWait.gameObject.SetActive(false);

                    PatientTreatmentSync = 99;  //we're done

                    Image_PatientTreatmentSync.color = new Color(0.1f, 0.75f, 0.1f);  //green
                    Text_PatientTreatmentSync.text = "Patient\nTreatments\nSynchronized";

                    SetProgressBar(100, 100);

                }
            }

        }

    }



}  //end class
