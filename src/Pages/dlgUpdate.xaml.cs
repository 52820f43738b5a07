/*
 * Shows an update popup that, once opened, picks an unused APK file name in the device Downloads
 * folder, downloads the APK bytes through App.Comm, writes them to that file and closes with the
 * file path, or with null on failure. The download callback fills the total length and the
 * downloaded byte count. The Downloaded setter re-notifies the derived properties that the view
 * binds to through BindingContext = this.
 */
using TorteFen;

namespace QuadeTec.Pages;

public partial class dlgUpdate : CommunityToolkit.Maui.Views.Popup
{
    string FVersion;
    int FDownloaded;
    /// <summary>
    /// A value of -1 means the total is unknown, and any non-positive value shows the indeterminate
    /// indicator instead of the progress bar.
    /// </summary>
    int FTotalLenght = -1;
    string FCustomText;

    public dlgUpdate(string ANewVersion)
    {
        InitializeComponent();
        FVersion = ANewVersion;
        BindingContext = this;

    }

    public int Downloaded
    {
        get => FDownloaded;
        set
        {
            if (Downloaded != value)
            {
                OnPropertyChanging();
                FDownloaded = value;
                OnPropertyChanged();
                // Changing FTotalLenght raises no notification, so these derived values refresh
                // only on the next change to Downloaded.
                OnPropertyChanged(nameof(Progress));
                OnPropertyChanged(nameof(ShowProgress));
                OnPropertyChanged(nameof(ShowIndicator));
                OnPropertyChanged(nameof(ProgressText));
            }
        }
    }

    public double Progress
    {
        // For example, 512 of 2048 bytes gives 0.25.
        get => FTotalLenght <= 0 ? 0 : (double)Downloaded / (double)FTotalLenght;
    }

    public bool ShowProgress { get => FTotalLenght > 0; }

    public bool ShowIndicator { get => !ShowProgress; }

    public string ProgressText { get => "Byla nalezena nová verze aplikace (v" + FVersion + ")." + Environment.NewLine + (FCustomText ?? ("Prosím čekejte, probíhá stahování (" + Downloaded.FormatFileSize() + (ShowIndicator ? "" : "/" + FTotalLenght.FormatFileSize()) + ")...")); }


    private void Popup_Opened(object sender, CommunityToolkit.Maui.Core.PopupOpenedEventArgs e)
    {
        // The call is not awaited, and DownloadApk catches its own exceptions.
        DownloadApk();
    }

    private async Task DownloadApk()
    {
        string sApkFile = "";
        try
        {
            int iCounter = 0;
            while (sApkFile == "")
            {
                string sName = "quadetec_" + FVersion + ".apk";
                // On the second try quadetec_1.2.apk becomes quadetec_1.2(1).apk, and the counter
                // keeps rising until the path does not exist.
                if (iCounter++ > 0)
                    sName = sName.Replace(".apk", $"({iCounter - 1}).apk");
                string path = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, Android.OS.Environment.DirectoryDownloads, sName);

                if (!File.Exists(path))
                    sApkFile = path;
            }

            byte[] data = await App.Comm.GetSkotApkData((oType, oVal)=>
            {
                if (oType == QuadeTecCommon.MLComm.MLResponseCallbackType.PayloadTotalLength)
                    FTotalLenght = oVal.ParseAsInt(-1);
                if (oType == QuadeTecCommon.MLComm.MLResponseCallbackType.PayloadCurrentSize)
                {
                    Downloaded = oVal.ParseAsInt(-1);

                }
                if (oType == QuadeTecCommon.MLComm.MLResponseCallbackType.PayloadDownloadFinished)
                {
                    FCustomText = "Probíhá kontrola a ukládání, prosím čekejte...";
                    // Resetting the counts switches the view back to the indicator, and
                    // FCustomText replaces the download line while the file is saved.
                    FTotalLenght = 0;
                    Downloaded = 0;
                }
            });


            await File.WriteAllBytesAsync(sApkFile, data);
        }
        catch (Exception ex)
        {
            await App.DoLogError(ex, "dlgUpdate.DownloadApk", "Aplikaci se nepodařilo stáhnout: ", LogMessageType.Dialog);
            sApkFile = null;
        }
        // The popup result is the written path, or null if an error was logged.
        Close(sApkFile);
    }
}
