// Jobs 11, 12 and 13: the log file and LogFileManager's helpers, Preferences.txt, PatientNNN.txt.
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test loads a scene under Root and checks the files the scripts write in AppData, the folder
/// Load makes Application.dataPath.
/// </summary>
public class FileTests : SceneTest
{
    string PreferencesPath => Path.Combine(Root, "AppData", "Preferences.txt");
    string TreatmentsPath => Path.Combine(Root, "AppData", "Patient001.txt");

    /// <summary>Runs body on a device whose locale writes decimals with a comma.</summary>
    static void WithCommaDecimals(Action body)
    {
        // The culture is restored in finally, so a failing body does not leave de-DE, whose comma
        // decimals would change later tests.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            body();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void LogOutWritesTheFileAndTheLogViewThatShowAndHideToggle()
    {
        Load();
        Seconds(0.1f);
        LogFileManager.LogOut("hello log");
        // The log file ends the line with Environment.NewLine, while the log view uses a bare line
        // feed.
        Assert.Contains("hello log" + Environment.NewLine, LogText);
        Assert.EndsWith("hello log\n", Scene.LogFile.Text_LogFileView.text);
        Assert.False(Scene.LogFile.LogFileScrollView.activeSelf);
        Type("LogFileManager.LogFileViewShow");
        Assert.True(Scene.LogFile.LogFileScrollView.activeSelf);
        Type("LogFileManager.LogFileViewHide");
        Assert.False(Scene.LogFile.LogFileScrollView.activeSelf);
    }

    [Fact]
    public void LogIsKeptAcrossStartsUnlessClearLogFileEveryStart()
    {
        Load();
        Seconds(0.1f);
        LogFileManager.LogOut("first run");
        // A second Load on the same Root keeps the log file.
        Load();
        Seconds(0.1f);
        Assert.Contains("first run", LogText);
        // The flag is set after Load has run Awake, so the clear it asks for happens later, at
        // Start, which then logs its Start() line into the emptied file.
        Load().LogFile.ClearLogFileEveryStart = true;
        Seconds(0.1f);
        Assert.DoesNotContain("first run", LogText);
        Assert.Contains("LogFileManager: Start()", LogText);
    }

    [Fact]
    public void ResultsOutAppendsAndDetermineNumlinesCountsOrLogsTheError()
    {
        Load();
        Seconds(0.1f);
        string path = Path.Combine(Root, "results.txt");
        Scene.LogFile.ResultsOut(path, "a");
        Scene.LogFile.ResultsOut(path, "b\nc");
        // The texts a and b, line break, c make three lines, so each ResultsOut appends its text
        // as whole lines.
        Assert.Equal(3, LogFileManager.DetermineNumlines(path));
        // A missing file counts as zero lines and logs an error instead of throwing.
        Assert.Equal(0, LogFileManager.DetermineNumlines(Path.Combine(Root, "missing.txt")));
        Assert.Contains("Error: AiLib.DetermineNumlines", LogText);
    }

    [Fact]
    public void SubstringClampsNegativeLengthsAndOutOfRangeIndexes()
    {
        Assert.Equal("bcd", LogFileManager.Substring("abcdef", 1, 3, true));
        // A negative length takes the text before the index. From 5 back 3 gives indexes 2 to 4,
        // cde; from 1 back 3 clamps the start to 0 and gives a.
        Assert.Equal("cde", LogFileManager.Substring("abcdef", 5, -3, true));
        Assert.Equal("a", LogFileManager.Substring("abcdef", 1, -3, true));
        // A length past the end is cut to the end, and a start at the end gives an empty string.
        // With clamping off, the exception from string.Substring comes through.
        Assert.Equal("ef", LogFileManager.Substring("abcdef", 4, 10, true));
        Assert.Equal("", LogFileManager.Substring("abcdef", 6, 2, true));
        Assert.Throws<ArgumentOutOfRangeException>(() => LogFileManager.Substring("abc", 2, 5, false));
    }

    [Fact]
    public void CreateFolderAndSaveTexture2DToFileWriteADecodableJpeg()
    {
        string folder = Path.Combine(Root, "a", "b");
        LogFileManager.CreateFolder(folder);
        // The .jpg extension is added to the path given.
        LogFileManager.SaveTexture2DToFile(new Texture2D(32, 16), Path.Combine(folder, "shot"));
        Texture2D back = new Texture2D(1, 1);
        Assert.True(ImageConversion.LoadImage(back, File.ReadAllBytes(Path.Combine(folder, "shot.jpg"))));
        Assert.Equal((32, 16), (back.width, back.height));
    }

    [Fact]
    public void PreferencesAreCreatedWithDefaultsWhenMissing()
    {
        Load();
        Seconds(0.2f);
        // The defaults, in file order, each written as Name, value.
        Assert.Equal(new[] { "User, 1", "Duration, 20", "Current, 3", "Frequency, 130", "Pulse Width, 100" }, File.ReadAllLines(PreferencesPath));
    }

    [Fact]
    public void PreferencesAreReadAtStartPastALineWithNoValueAndSavedWholeWithDots()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath));
        // Duration has no value, so it keeps its default 20 while the lines after it are still
        // read; 2.50 and 120.0 must parse with dots under de-DE.
        File.WriteAllText(PreferencesPath, "User, 7\nDuration,\nCurrent, 2.50\nFrequency, 120.0\nPulse Width, 90.0\n");
        WithCommaDecimals(() =>
        {
            Load();
            Seconds(0.2f);
            Type("PreferencesManager.UpdatePreferences");
        });
        PreferencesManager prefs = Scene.Preferences;
        Assert.Equal((7, 20, 2.5f, 120f, 90f), (prefs.UserNum, prefs.Duration, prefs.Current, prefs.Frequency, prefs.PulseWidth));
        // Saved whole, with dots and no trailing zeros, even under the comma culture.
        Assert.Equal(new[] { "User, 7", "Duration, 20", "Current, 2.5", "Frequency, 120", "Pulse Width, 90" }, File.ReadAllLines(PreferencesPath));
    }

    [Fact]
    public void TreatmentHistoryIsCreatedWhenMissing()
    {
        Load();
        Seconds(0.3f);
        Assert.True(File.Exists(TreatmentsPath));
        Assert.Equal(10, Scene.Treatments.NumTreatmentsInHistory);
        // A missing history is created with ten treatments of these durations.
        Assert.Equal(new[] { 20, 30, 12, 14, 15, 16, 13, 18, 10, 16 }, Scene.Treatments.DurationList);
    }

    [Fact]
    public void TreatmentHistoryIsReadAtStartPastALineWithNoValueAndKept()
    {
        // One block whose first Duration line is empty; the second one, 25, is the one kept.
        string history = "TreatmentDate, 1/2/2026\nTreatmentTime, 9:00 AM\nDuration,\nDuration, 25\nCurrent, 2.5\nFrequency, 120\nPulse Width, 90\nEnd Treatment Block..........\n";
        Directory.CreateDirectory(Path.GetDirectoryName(TreatmentsPath));
        File.WriteAllText(TreatmentsPath, history);
        WithCommaDecimals(() =>
        {
            Load();
            Seconds(0.3f);
        });
        TreatmentsManager treatments = Scene.Treatments;
        Assert.Equal(1, treatments.NumTreatmentsInHistory);
        Assert.Equal(new[] { 25 }, treatments.DurationList);
        Assert.Equal(new[] { 2.5f }, treatments.CurrentList);
        Assert.Equal(new[] { 90f }, treatments.PulseWidthList);
        // Reading leaves the file byte for byte as it was written.
        Assert.Equal(history, File.ReadAllText(TreatmentsPath));
    }
}
