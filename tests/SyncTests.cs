// Jobs 14 and 15: the patient data sync and UploadFile against the FTP stand-in on a free port.
using System.IO;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests for the patient data sync and UploadFile. Each test that expects a successful transfer
/// starts FtpStandIn on a free loopback port rooted at ServerRoot, then points Scene.Treatments at
/// that port.
/// </summary>
public class SyncTests : SceneTest
{
    /// <summary>
    /// These are the two logins FtpStandIn accepts, one per string.
    /// </summary>
    static readonly string[] Logins = { "<SYNC_FTP_USER>:<SYNC_FTP_PASSWORD>", "<UPLOAD_FTP_USER>:<UPLOAD_FTP_PASSWORD>" };

    /// <summary>
    /// Server files live under the test's Root beside PersistentData, so assertions can read
    /// uploads straight from disk.
    /// </summary>
    string ServerRoot => Path.Combine(Root, "ftp-root");

    /// <summary>
    /// Binding to port 0 lets the operating system choose an unused port. The listener is stopped
    /// straight away so FtpStandIn can bind the same number.
    /// </summary>
    static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The addresses are set after Load and before any sync. SyncFtp_Server takes host:port with no
    /// scheme, while UploadFtp_Address is a full ftp URL whose path, "data", names the file created
    /// under ServerRoot. The 0.3 s of scene time runs before the sync is clicked.
    /// </summary>
    void LoadPointedAt(int port)
    {
        Load();
        Scene.Treatments.SyncFtp_Server = "127.0.0.1:" + port;
        Scene.Treatments.UploadFtp_Address = "ftp://127.0.0.1:" + port + "/data";
        Seconds(0.3f);
    }

    /// <summary>
    /// Sync waits until PatientTreatmentSync is 0 or 99, the two values these tests treat as the
    /// end of a run, whether it succeeded or failed.
    /// </summary>
    void Sync()
    {
        Type("TreatmentsManager.Clicked_PatientTreatmentSync");
        RunUntil(() => Scene.Treatments.PatientTreatmentSync == 0 || Scene.Treatments.PatientTreatmentSync == 99);
    }

    /// <summary>
    /// Patient files go under PersistentData/PatientData/&lt;patient&gt;. CreateDirectory returns
    /// an existing folder unchanged, so several calls can fill one patient folder.
    /// </summary>
    void PatientFile(string patient, string name, string text)
    {
        string folder = Directory.CreateDirectory(Path.Combine(Root, "PersistentData", "PatientData", patient)).FullName;
        File.WriteAllText(Path.Combine(folder, name), text);
    }

    /// <summary>
    /// The session folder sits directly under PersistentData, and the file is named after it; for
    /// example, Patient_678 gives Patient_678/Patient_678_1.txt.
    /// </summary>
    void SessionFile(string folder, string text)
    {
        string path = Directory.CreateDirectory(Path.Combine(Root, "PersistentData", folder)).FullName;
        File.WriteAllText(Path.Combine(path, folder + "_1.txt"), text);
    }

    /// <summary>
    /// A sync result is checked by both the status image colour and the three-line status text.
    /// </summary>
    void AssertSyncShows(Color color, string text)
    {
        Assert.Equal(color, Scene.Treatments.Image_PatientTreatmentSync.color);
        Assert.Equal(text, Scene.Treatments.Text_PatientTreatmentSync.text);
    }

    [Fact]
    public void SyncUploadsThePatientFoldersAndRunsAgainWithThemOnTheServer()
    {
        PatientFile("12-345", "Photo_12-345.jpg", "photo");
        PatientFile("12-345", "notes.txt", "notes");
        PatientFile("99-999", "session.txt", "session");
        // The session folder sits beside PatientData locally, yet the check at the end expects it
        // inside PatientData on the server.
        string sessions = Directory.CreateDirectory(Path.Combine(Root, "PersistentData", "Patient_12345")).FullName;
        File.WriteAllText(Path.Combine(sessions, "Patient_12345_1.txt"), "treatment");
        int port = FreePort();
        using (FtpStandIn.Start(ServerRoot, port, Logins))
        {
            LoadPointedAt(port);
            Sync();
            AssertSyncShows(new Color(0.1f, 0.75f, 0.1f), "Patient\nTreatments\nSynchronized");
            Assert.Equal(100f, Scene.Treatments.ProgressBar.BarValue);
            // The four files are the three patient files plus the one session file.
            Assert.Equal(4, Scene.Treatments.NumFilesUploaded);

            // After a file is added, a fresh load and second sync must upload it too, and the
            // files already on the server must not turn the run red.
            PatientFile("99-999", "later.txt", "later");
            LoadPointedAt(port);
            Sync();
            AssertSyncShows(new Color(0.1f, 0.75f, 0.1f), "Patient\nTreatments\nSynchronized");
        }
        // These checks run after the using block has disposed FtpStandIn, with every sync already
        // finished.
        string patients = Path.Combine(ServerRoot, "PatientData");
        Assert.Equal("photo", File.ReadAllText(Path.Combine(patients, "12-345", "Photo_12-345.jpg")));
        Assert.Equal("notes", File.ReadAllText(Path.Combine(patients, "12-345", "notes.txt")));
        Assert.Equal("session", File.ReadAllText(Path.Combine(patients, "99-999", "session.txt")));
        Assert.Equal("later", File.ReadAllText(Path.Combine(patients, "99-999", "later.txt")));
        Assert.Equal("treatment", File.ReadAllText(Path.Combine(patients, "Patient_12345", "Patient_12345_1.txt")));
    }

    [Fact]
    public void SyncWithNoFoldersFinishesAndWithOnlySessionFoldersUploadsThemAll()
    {
        int port = FreePort();
        using (FtpStandIn.Start(ServerRoot, port, Logins))
        {
            LoadPointedAt(port);
            Sync();
            AssertSyncShows(new Color(0.1f, 0.75f, 0.1f), "Patient\nTreatments\nSynchronized");
            // With no folders at all, the sync still finishes green, with a full bar and zero
            // files counted.
            Assert.Equal((100f, 0), (Scene.Treatments.ProgressBar.BarValue, Scene.Treatments.NumFilesUploaded));

            // This case has only session folders and no PatientData folder, and both must still
            // reach the server.
            SessionFile("Patient_12345", "first");
            SessionFile("Patient_678", "second");
            LoadPointedAt(port);
            Sync();
            AssertSyncShows(new Color(0.1f, 0.75f, 0.1f), "Patient\nTreatments\nSynchronized");
        }
        string patients = Path.Combine(ServerRoot, "PatientData");
        Assert.Equal("first", File.ReadAllText(Path.Combine(patients, "Patient_12345", "Patient_12345_1.txt")));
        Assert.Equal("second", File.ReadAllText(Path.Combine(patients, "Patient_678", "Patient_678_1.txt")));
    }

    [Fact]
    public void SyncShowsNoInternetNoServerAndAFailedUploadInRed()
    {
        // Nothing is started on this port, so the second sync below finds no server listening.
        LoadPointedAt(FreePort());
        Application.internetReachability = NetworkReachability.NotReachable;
        Sync();
        // While NotReachable, the run ends in red with the no-internet message.
        AssertSyncShows(new Color(1f, 0f, 0f), "No\nInternet\nConnection");

        Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        Sync();
        // With the network back but no server, the failure is reported as an error creating the
        // folder.
        AssertSyncShows(new Color(1f, 0f, 0f), "Error\nCreating\nFolder");

        PatientFile("12-345", "a.txt", "a");
        PatientFile("99-999", "b.txt", "b");
        Directory.CreateDirectory(Path.Combine(ServerRoot, "PatientData", "99-999", "b.txt"));  // b.txt can't be stored over a folder
        int port = FreePort();
        using (FtpStandIn.Start(ServerRoot, port, Logins))
        {
            LoadPointedAt(port);
            Sync();
        }
        // Only a.txt can be stored, so the count stops at 1 and the upload error is shown.
        AssertSyncShows(new Color(1f, 0f, 0f), "Error\nUploading\nFiles");
        Assert.Equal(1, Scene.Treatments.NumFilesUploaded);
    }

    [Fact]
    public void UploadFilePutsTheTreatmentsFileAtTheUploadAddress()
    {
        int port = FreePort();
        using (FtpStandIn.Start(ServerRoot, port, Logins))
        {
            LoadPointedAt(port);
            // The treatments file must arrive as ServerRoot/data, the file named by the upload
            // address's path, with contents equal to the local file.
            Type("TreatmentsManager.UploadFile");
        }
        Assert.Equal(File.ReadAllText(Scene.Treatments.TreatmentsFile_PathName), File.ReadAllText(Path.Combine(ServerRoot, "data")));
    }
}
