using PLCComm;

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Threading;
using dmslib;
using cm;

namespace Server
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Combo-box item for cbRecordingPeriod: Name is the translated label shown to the user and
    /// Value is the period in milliseconds that GetRecordingPeriod returns for the selected item.
    /// </summary>
    public class RecordingPeriodsType
    {
      public string Name { get; set; }
      public int Value { get; set; }
    }

    /// <summary>
    /// Static handle to the window, set in the constructor; the DB calls in this class read
    /// Instance.mainData through it.
    /// </summary>
    public static MainWindow Instance;
    public string roleInSystem;

    public dct.LngDictionary dictionary = new dct.LngDictionary(Application.Current.Resources);
    public string primaryServer = "";
    public List<dmslib.UnitListType> unitList = null;
    /// <summary>
    /// Job state machine shared by the UI thread, the transfer thread and the cloud export loop;
    /// RefreshButtonsBackgroundsAndOpacity maps each value to which buttons are active.
    /// </summary>
    public WorkStates workstate = WorkStates.initializing;
    public string jobName = "";
    public string jobIdentifier = "";
    public string unitListTableName = "";
    private DateTime jobStartDateTime;
    public List<ChannelNamesListType> channelLists = new List<ChannelNamesListType>();
    private DispatcherTimer timer = new DispatcherTimer();
    /// <summary>
    /// Running sum of the dataSize values reported by InsertIntoDataTable on the transfer thread;
    /// timer_tick2 shows it in kB or MB, SaveStopJobData stores it divided by 1000, and
    /// DatabaseReady and ResetCounters set it back to 0.
    /// </summary>
    public double totalDataReceived = 0;
    public double totalDataLost = 0;
    private DispatcherTimer timer2 = new DispatcherTimer();
    /// <summary>
    /// Buffer of prepared insert records filled by AddDataToDataList under lock(dataList) and
    /// drained from its front by TransferDataToDatabase; its capacity is preallocated to
    /// MAX_QUERIES_COUNT.
    /// </summary>
    private List<dmslib.DB.RecordBufferType> dataList = new List<dmslib.DB.RecordBufferType>(MAX_QUERIES_COUNT);
    /// <summary>
    /// Batch currently being inserted, topped up to 100 records from dataList; its lock also guards
    /// transferThreadRunning, so starting and ending the transfer thread are decided under one
    /// monitor.
    /// </summary>
    private List<dmslib.DB.RecordBufferType> dataListToSend = new List<dmslib.DB.RecordBufferType>(100);
    /// <summary>
    /// Set by the transfer thread from each insert result, and by timer_tick2 when it finds every
    /// unit port in ERROR; once true, timer_tick2 no longer recomputes it, so only a later
    /// successful insert clears it.
    /// </summary>
    private bool serverError = false;
    private bool transferThreadRunning = false;
    private PerformanceCounter perfCounter1 = null;
    private PerformanceCounter perfCounter2 = null;
    /// <summary>
    /// Smoothed CPU percentage of this process; each new sample is weighted one quarter against
    /// three quarters of the previous value.
    /// </summary>
    double cpuUsage = 0;
    private Checker.Statuses sulicStatus = new Checker.Statuses();
    private Checker.Statuses mulicStatus = new Checker.Statuses();
    private Checker.Statuses cslicStatus = new Checker.Statuses();
    /// <summary>
    /// workstate as it was at the end of the previous timer_tick2 tick, used to detect the first
    /// tick after entering or leaving pauzed; it starts as Closing so the first tick is not taken
    /// as such a transition.
    /// </summary>
    private WorkStates previousWorkstate = WorkStates.Closing;
    /// <summary>
    /// Last measured database size in MB; -1 means no measurement yet, which makes timer_tick2 run
    /// the CPU and size checks at the next second change regardless of the second value, while
    /// CheckDBFreeSpace does nothing as long as it is 0 or below.
    /// </summary>
    double sizeDBUsedMB = -1;
    /// <summary>
    /// Remaining recording minutes from the previous CheckDBFreeSpace run; starting high means the
    /// first computed value already counts as crossing every warning level it is below.
    /// </summary>
    double previousFreeSpaceMins = 100000;
    /// <summary>
    /// Warning thresholds in hours, in ascending order; CheckDBFreeSpace warns once when the
    /// remaining time drops past one of them, and the last entry (48) is the limit below which the
    /// free-space panel turns red.
    /// </summary>
    double[] freeSpaceWarningLevelsHours = new double[]{ 1 , 2, 3,  6, 12, 24, 48};
    private bool internetConnection = false;
    /// <summary>
    /// Cap on buffered records in dataList; AddDataToDataList refuses new records once the count
    /// reaches this value minus the number of unit fields, so one round of per-unit records never
    /// goes past it.
    /// </summary>
    private const int MAX_QUERIES_COUNT = 1000000;
    public MyLog myLog;
    public string licensePath;
    private DateTime programStartDateTime;
    public MainData mainData = new MainData();
    public Cryptor cryptor = new Cryptor();
    private string dmsConfigFilepath = "";
    private string currentSettingsFilepath = "";
    private string connectionString = "";
    /// <summary>
    /// Current data-reader settings: its unitList is the list shown in lvReaders and its
    /// RecordingPeriod drives the sampling schedule; SaveSettings writes it to the temp folder.
    /// </summary>
    LDData ldData = null;
    /// <summary>
    /// Set by a command-line switch; the constructor then shrinks the window to zero size without
    /// border or taskbar entry, and ActivateWindow leaves it untouched.
    /// </summary>
    private bool limitedAccess = false;
    private List<string> ConnectingIpList = new List<string>();
    /// <summary>
    /// True when the MultiDataReader licence check fails; unitField_selectionChanged and NewJob
    /// then keep at most one unit selected.
    /// </summary>
    private bool onlyOneUnit = false;
    private DateTime previousDateTime;
    private DateTime nextRecordDateTime; //Data registration timestamp (minimum)
    private DateTimeNow dateTimeNow = new DateTimeNow();
    /// <summary>
    /// Period seen by the previous timer_tick2 tick; when ldData's RecordingPeriod differs, the
    /// schedule restarts one new period from now instead of continuing on the old grid.
    /// </summary>
    private int previousRecordingPeriod = 1000;
    private bool cloudIsActivated = false;
    private bool exportToCloud = false;
    private string OJP = "";
    private string OJPLink = "";
    /// <summary>
    /// Rolling list of event and diagnostic messages from the ports, filled by
    /// DataPort_receivedData and saved by the transfer thread; every access goes through lock on
    /// the list itself.
    /// </summary>
    private List<EventLogger.EventType> eventsAndDiagMessagges = new List<EventLogger.EventType>(1100);
    /// <summary>
    /// Index of the first entry in eventsAndDiagMessagges not yet saved; trimming the front of the
    /// list lowers it by the number removed so it keeps pointing at the same entry.
    /// </summary>
    private int savedEventId = 0;
    /// <summary>
    /// Set by a command-line switch; CreateDatabase starts the job once right after the database is
    /// ready and then clears it, so later jobs need a manual start.
    /// </summary>
    private bool autostart = false;

    Geolocation geolocation = null;

    /// <summary>
    /// Timestamps of the latest and the previous AddDataToDataList call; the cloud loop passes both
    /// to GetExportState.
    /// </summary>
    DateTime currentRecordTimeStamp = DateTime.Now;
    DateTime lastRecordTimeStamp = DateTime.Now;
    /// <summary>
    /// WorkMode read from the settings file; 0 enables the OJP panel, and 3 or 4 together with a
    /// positive WaitingForMACTimeout makes NewJob wait for unit uids before creating the job.
    /// </summary>
    int jobType = 0;

    /// <summary>
    /// Settings read by ReadDmhSettings, replaced by defaults in Window_Loaded when missing; its
    /// DisableTotalsResetByStart flag decides whether NewJobStart, JobStart and JobClear call
    /// ResetCounters.
    /// </summary>
    LDData dmhSettings = null;
    /// <summary>
    /// Set when the OS session ends for shutdown, so Window_Closing stops a running job without
    /// asking for confirmation.
    /// </summary>
    bool sessionEnding = false;

    string logfile = @"C:\TEMP\logfile.txt";

    #region MAIN

    /// <summary>
    /// The exception and session handlers are registered before InitializeComponent, so failures
    /// while the XAML loads already reach them; each command-line argument is matched by prefix and
    /// its value is the text after the prefix.
    /// </summary>
    public MainWindow()
    {
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
      Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
      Application.Current.SessionEnding += Current_SessionEnding;
      InitializeComponent();
      Instance = this;
      if (Environment.GetCommandLineArgs().Length != 0)
      {

        foreach (string arg in Environment.GetCommandLineArgs())
        {
          // A config path is kept only if the file exists; otherwise dmsConfigFilepath stays empty
          // and Window_Loaded closes the window.
          if (arg.StartsWith(Constants.DMSCONFIG))
          {
            if (arg.Length > Constants.DMSCONFIG.Length)
            {
              // Strips the switch prefix, so an argument made of the prefix followed by a path
              // leaves just the path.
              string CPConfigPath = arg.Remove(0, Constants.DMSCONFIG.Length);
              if (File.Exists(CPConfigPath))
              {
                dmsConfigFilepath = CPConfigPath;
              }
            }
          }
          else if (arg.StartsWith(Constants.PRIMARYSERVER))
          {
            if (arg.Length > Constants.PRIMARYSERVER.Length)
            {
              try
              {
                string pipServer = arg.Remove(0, Constants.PRIMARYSERVER.Length);
                primaryServer = pipServer;
              }
              catch { }
            }
          }
          else if (arg.StartsWith(Constants.CURRENTSETTINGS))
          {
            // Like the config path, the current-settings path is kept only when the file exists;
            // Window_Loaded uses its presence to choose between restoring a saved unit selection
            // and starting with all units.
            if (arg.Length > Constants.CURRENTSETTINGS.Length)
            {
              string CSFilepath = arg.Remove(0, Constants.CURRENTSETTINGS.Length);
              if (File.Exists(CSFilepath))
              {
                currentSettingsFilepath = CSFilepath;
              }
            }
          }
          else if (arg.StartsWith(Constants.LIMITEDACCESS))
          {
            limitedAccess = true;
          }
          else if (arg.StartsWith(Constants.AUTOSTART))
          {
            autostart = true;
          }
        }
      }
      // In limited-access mode the window is placed at the origin with zero size, no border, no
      // resize and no taskbar entry, so it runs without being visible.
      if (limitedAccess)
      {
        WindowStartupLocation = WindowStartupLocation.Manual;
        this.Top = 0;
        this.Left = 0;
        MinHeight = 0;
        MinWidth = 0;
        this.Height = 0;
        this.Width = 0;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
      }
      Instance = this;
      // timer ticks once per second for the demo countdown and is started only in demo mode;
      // timer2 ticks every 10 ms from construction onward and drives sampling, progress display
      // and status reporting.
      timer.Tick += timer_tick;
      timer.Interval = TimeSpan.FromSeconds(1);
      timer2.Tick += timer_tick2;
      timer2.Interval = TimeSpan.FromMilliseconds(10);
      timer2.Start();
    }




    /// <summary>
    /// Only ReasonSessionEnding.Shutdown sets the flag; a logoff leaves sessionEnding false, so
    /// Window_Closing still asks before stopping a job.
    /// </summary>
    private void Current_SessionEnding(object sender, SessionEndingCancelEventArgs e)
    {
      if (e.ReasonSessionEnding == ReasonSessionEnding.Shutdown)
      {
        sessionEnding = true;
        myLog.Save("Application shutdown");
      }
    }


    /// <summary>
    /// Logs through myLog once Window_Loaded has created it, otherwise through the static
    /// MyLog.Write with mainData; setting Handled keeps the application running after a UI-thread
    /// exception.
    /// </summary>
    private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
      if (myLog != null)
        myLog.Save("Current_DispatcherUnhandledException: " + e.Exception.Source + Environment.NewLine + e.Exception.Message + Environment.NewLine + e.Exception.StackTrace);
      else
      {
        if (mainData != null)
          MyLog.Write(mainData, "Current_DispatcherUnhandledException: " + e.Exception.Source + Environment.NewLine + e.Exception.Message + Environment.NewLine + e.Exception.StackTrace);
      }
      e.Handled = true;
    }

    /// <summary>
    /// Only terminating exceptions are handled: they are logged the same way as dispatcher
    /// exceptions and the process then exits with code 0.
    /// </summary>
    private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
      if (e.IsTerminating)
      {
        if (myLog != null)
          myLog.Save("CurrentDomain_UnhandledException: " + e.ExceptionObject.ToString());
        else
        {
          if (mainData != null)
            MyLog.Write(mainData, "CurrentDomain_UnhandledException: " + e.ExceptionObject.ToString());
        }
        Environment.Exit(0);
      }
    }

    /// <summary>
    /// Sets up the whole session in order: single-instance check, main data and log, work mode,
    /// language, licence, cloud settings, connection string, pipe listener, unit list and finally
    /// the cloud loop and performance counters.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Both schedule fields start at the current time, so the first recording tick after a job
      // starts is due immediately.
      previousDateTime = dateTimeNow.Get;
      nextRecordDateTime = dateTimeNow.Get;
      // Counts running processes named like this assembly; the current process is one of them, so
      // finding a second one closes this window before anything is loaded.
      int processCount = 0;
      string processName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
      foreach (Process singleProc in System.Diagnostics.Process.GetProcesses())
      {
        if (singleProc.ProcessName == processName)
        {
          processCount++;
          if (processCount > 1)
          {
            Close();
            return;
          }
        }
      }
      if (string.IsNullOrEmpty(dmsConfigFilepath))
      {
        Close();
      }
      else
      {
        SaveLoadMainData sld = new SaveLoadMainData();
        mainData = sld.Load(dmsConfigFilepath);
        // The log is created only after mainData is loaded, because its IP, directory and folder
        // come from there; until then the exception handlers fall back to MyLog.Write.
        myLog = new MyLog(mainData.myIp, mainData.mainDirectoryPath, mainData.logFolder, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
        myLog.UdpEnabled = false;
        myLog.Save("Program Start");
        // read work mode from settings file
        jobType = GetJobType();
        // Work mode 0 enables the OJP panel and any other mode disables it.
        if (jobType == 0)
        {
          spOJP.IsEnabled = true;
        }
        else
        {
          spOJP.IsEnabled = false;
        }
        myLog.Save("Work mode: " + jobType.ToString());
        roleInSystem = mainData.roleInSystem;
        SetLanguage(mainData.language);
        licensePath = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, mainData.licenseFilename);
        // Two licence checks run: missing the MultiDataReader option limits selection to one unit,
        // and having neither option switches to demo mode; an expiry warning shows the
        // multi-reader date first and the single-reader date only if the multi-reader check passed
        // without warning.
        bool sulicEnabled = Checker.Access(mainData, licensePath, Checker.Options.SingleDataReader, out sulicStatus);
        bool mulicEnabled = Checker.Access(mainData, licensePath, Checker.Options.MultiDataReader, out mulicStatus);
        if (!mulicEnabled)
          onlyOneUnit = true;
        if (sulicEnabled || mulicEnabled)
        {
          if (mulicEnabled && (mulicStatus.warning1 || mulicStatus.warning2))
          {
            lblDemo.Content = dictionary.Translate("LicenseExpirationDate") + ": " + mulicStatus.expDate.ToShortDateString();
            gdDemo.Visibility = Visibility.Visible;
          }
          else if (sulicEnabled && (sulicStatus.warning1 || sulicStatus.warning2))
          {
            lblDemo.Content = dictionary.Translate("LicenseExpirationDate") + ": " + sulicStatus.expDate.ToShortDateString();
            gdDemo.Visibility = Visibility.Visible;
          }
          else
          {
            gdDemo.Visibility = Visibility.Collapsed;
          }
          // A default DateTime marks a licensed run; timer_tick skips the demo countdown while
          // programStartDateTime holds this value.
          programStartDateTime = new DateTime();
          lblDemoModeTimeout.Visibility = Visibility.Collapsed;
        }
        else
        {
          lblDemo.Content = dictionary.Translate("DemoMode");
          lblDemoModeTimeout.Visibility = Visibility.Visible;
          gdDemo.Visibility = Visibility.Visible;
          // In demo mode the start time is recorded and the one-second timer is started, so
          // timer_tick stops a running job 10 minutes after program start.
          programStartDateTime = dateTimeNow.Get;
          MessageBox.Show(dictionary.Translate("InDemoRecordingDataForOnlyTenMinutes!"), dictionary.Translate("Warning"));
          timer.Start();

        }
        // Cloud export is active only if the cloud service is installed, the CloudSettings licence
        // option passes and PublicServerEnabled is set; a missing settings file or section is
        // replaced by new objects so the property read below never meets null.
        bool isInstalled = ReadInstalledProgramInfo.ReadVersion("DmsCloudService", out string vers);
        bool cloudAccess = Checker.Access(mainData, licensePath, Checker.Options.CloudSettings, out cslicStatus);
        LDData cloudSettings = null;
        var cssp = Path.Combine(mainData.mainDirectoryPath, mainData.configFolder, Globals.dmsCloudSettings);
        if (File.Exists(cssp))
          cloudSettings = Serialization.DeserializeObject<LDData>(cssp);
        if (cloudSettings == null)
          cloudSettings = new LDData();
        if (cloudSettings.dmsCloudSettings == null)
          cloudSettings.dmsCloudSettings = new DMSCloudSettings();
        cloudIsActivated = isInstalled && cloudAccess && cloudSettings.dmsCloudSettings.PublicServerEnabled;
        if (cloudIsActivated)
        {
          exportToCloud = cloudSettings.dmsCloudSettings.PublicServerAutoExport;
          CbExportToCloud.IsChecked = exportToCloud;
        }
        else
        {
          gdDMSCloud.IsEnabled = false;
        }
        myLog.Save("Cloud export license: " + cloudAccess.ToString());
        if (cloudAccess)
        {
          myLog.Save("Cloud export activated/autoexporting: " + cloudIsActivated.ToString() + "/" + exportToCloud.ToString());
        }
        // Builds the SQL connection string from the machine name, SQL instance name, database name
        // and admin credentials in mainData and stores it in SQLData.connectionParameters too,
        // which the DB constructors in this class receive.
        connectionString = SQLData.connectionParameters = string.Format("Server={0}\\{1};Initial Catalog={2};User={3};Password={4};Integrated Security=False;", Environment.MachineName, mainData.SQLServerName, mainData.SQLDatabaseName, mainData.SQLAdminName, mainData.SQLAdminPassword);
        ReadDmhSettings();
        if(dmhSettings == null)
          dmhSettings = new LDData();
        if (dmhSettings.dmhSettings == null)
          dmhSettings.dmhSettings = new DMHSettings();

        roleInSystem = mainData.roleInSystem;
        int currentProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
        // Listens on a pipe named after this process ID with one server instance, then reports the
        // initial workstate to DMS.
        NamedPipe_StartListen(currentProcessId.ToString(), 1);
        NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());

        // With a settings file the saved unit list is reconciled against UnitList.txt, walking
        // backwards: units missing from the file are unselected and listed, present ones are
        // replaced by the file's entry while keeping their saved selection. Example: saved A
        // (selected) and B (selected) with only A in the file leaves B unselected and counts one
        // selected unit, so the job continues with A.
        if (File.Exists(currentSettingsFilepath))
        {
          myLog.Save("Loading settings: " + currentSettingsFilepath);
          ldData = Serialization.DeserializeObject<dmslib.LDData>(currentSettingsFilepath);
          unitList = ldData.dataReaderSettings.unitList;
          List<UnitListType> _unitList = new List<UnitListType>();
          ReadUnitListFile(_unitList);
          int unitCount = unitList.Count;
          string missingUnits = "";
          int cntSelectedUnits = 0;
          for (int i = unitList.Count - 1; i >= 0; i--)
          {
            int findIndex = _unitList.FindIndex(x => x.id == unitList[i].id);
            bool isSelected = unitList[i].isSelected;
            if (findIndex == -1)
            {
              missingUnits += unitList[i].id + ", ";
              unitList[i].isSelected = false;
            }
            else
            {
              unitList[i] = _unitList[findIndex];
              unitList[i].isSelected = isSelected;
              if (isSelected)
                cntSelectedUnits++;
            }
          }
          // With no selected unit left, the missing unit IDs are shown and the window closes
          // before any job is created.
          if (cntSelectedUnits == 0)
          {
            if (missingUnits.Length > 0) missingUnits = missingUnits.Remove(missingUnits.Length - 1);
            MessageBox.Show("Cannot find settings for units: " + missingUnits, "Warning!");
            Close();
            return;
          }
          tcMainTab.SelectedIndex = 1;

          // Builds the unit fields and then creates a new job automatically, one second after the
          // fields are in place.
          Tab1InitAndNewJob();


        }
        else
        {
          // Without a settings file every unit from UnitList.txt is listed, and Tab1Init2 starts
          // all of their ports so the user can pick units.
          ldData = new LDData();
          ldData.dataReaderSettings = new DataReaderSettings();
          ldData.dataReaderSettings.unitList = new List<UnitListType>();
          unitList = ldData.dataReaderSettings.unitList;
          ReadUnitListFile(unitList);
          NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
          tcMainTab.SelectedIndex = 1;
          Tab1Init();
        }
        if (cloudIsActivated)
        {
          // The cloud export loop never returns, so it occupies its task for the lifetime of the
          // process.
          new Task(() => { ExportDataToCloud(Constants.PUBLIC_CLOUD_BASE_ADDRESS); }).Start();
        }
        PerformanceCounter();
      }
    }

    /// <summary>
    /// Creates CPU and private-working-set counters for this process by name; on failure the error
    /// is logged and both stay null, and timer_tick2 then reports 0 for them.
    /// </summary>
    private void PerformanceCounter()
    {
      try
      {
        if (PerformanceCounterCategory.Exists("Process"))
        {
          perfCounter1 = new PerformanceCounter("Process", "% Processor Time",
              Process.GetCurrentProcess().ProcessName);
          perfCounter2 = new PerformanceCounter("Process", "Working Set - Private",
              Process.GetCurrentProcess().ProcessName);
        }
      }
      catch
      {
        myLog.Save("Performance Counter error!");
      }
    }

    /// <summary>
    /// Leaves dmhSettings null when the file is missing or cannot be read; Window_Loaded then fills
    /// in default objects.
    /// </summary>
    private void ReadDmhSettings()
    {
      try
      {
        var path = Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmhSettings);
        if (File.Exists(path))
          dmhSettings = Serialization.DeserializeObject<LDData>(path);
      }
      catch(Exception ex)
      {
        myLog.Save("ReadDmhSettings error" + ex.Message);
      }
    }

    private void dataPort_logMessage(DataReaderPort port, string message)
    {
      myLog.Save(port.unit.id + ": " + message);
    }


    /// <summary>
    /// While the window is disabled (Tab1Init still building fields) closing is cancelled. An
    /// active, paused or clearing job is stopped first, after confirmation unless the OS is
    /// shutting down; then all unit ports are stopped, the temporary settings file written by
    /// SaveSettings is deleted and DMS is told the window is closing.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      if (!this.IsEnabled)
      {
        e.Cancel = true;
        return;
      }
      if (workstate == WorkStates.runningJob || workstate == WorkStates.pauzed || workstate == WorkStates.clearingData || workstate == WorkStates.databaseClearReady)
      {
        if (!sessionEnding)
        {
          if (!MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToStopCurrentSession"), dictionary.Translate("Stop")))
          {
            e.Cancel = true;
            return;
          }
          JobStop(false);
        }
        else
        {
          JobStop(false);
          myLog.Save("Job Stop");
        }
      }
      if (lvReaders != null)
      {
        foreach (cm.ucUnitField uui in lvReaders.Items)
          uui.dataPort.Stop();
      }
      if (mainData.mainDirectoryPath != null && mainData.LSTempFolder != null)
      {
        string tempCPConfigPath = Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, Globals.serverConfigFileName);
        if (File.Exists(tempCPConfigPath))
        {
          File.Delete(tempCPConfigPath);
        }
      }
      if (myLog != null)
        myLog.Save("Program closed");
      System.Threading.Thread.Sleep(50);
      workstate = WorkStates.closing;
      NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
    }

    /// <summary>
    /// Restores a minimized window and brings it to the front; in limited-access mode the hidden
    /// window is left as it is.
    /// </summary>
    private void ActivateWindow()
    {
      if (limitedAccess)
        return;
      if (WindowState == WindowState.Minimized)
        this.WindowState = WindowState.Normal;
      this.Activate();
    }


    public void SetLanguage(string inFiveCharLang)
    {
      Application.Current.Resources = dictionary.SetLanguage(mainData.language);
    }



    #endregion

    #region COMMUNICATION

    /// <summary>
    /// Each call creates a NamedPipes listener that raises NamedPipe_PipeMessage for incoming text
    /// and NamedPipe_logMessage for its own log lines.
    /// </summary>
    private void NamedPipe_StartListen(string namedPipe, int maxNumberOfServerInstances)
    {
      NamedPipes namedPipes = new NamedPipes();
      namedPipes.logMessage += NamedPipe_logMessage;
      namedPipes.PipeMessage += NamedPipe_PipeMessage;
      namedPipes.Listen(namedPipe, maxNumberOfServerInstances);
    }

    /// <summary>
    /// Handles commands from DMS on the pipe thread: exact commands are checked first and return,
    /// prefixed commands follow; anything touching controls goes through Dispatcher.Invoke, and the
    /// ResetTotal, SetValue and ResetLatch helpers queue their own dispatcher work.
    /// </summary>
    private void NamedPipe_PipeMessage(string message)
    {
      if (message == Constants.NP_ACTIVATE_WINDOW)
      {
        this.Dispatcher.Invoke(() => { ActivateWindow(); }, null);
        return;
      }
      if (message == Constants.NP_START_JOB)
      {
        // Start only acts while the recording tab is selected: from dataTransferReady or
        // workFinished it creates a new job, from pauzed or databaseReady it starts recording the
        // prepared one.
        this.Dispatcher.Invoke(() =>
        {
          if (tcMainTab.SelectedIndex == 1)
          {
            if (workstate == WorkStates.dataTransferReady || workstate == WorkStates.workFinished)
            {
              NewJob(true, true);
              return;
            }
            if (workstate == WorkStates.pauzed || workstate == WorkStates.databaseReady)
            {
              JobStart(true, false);
              return;
            }
          }
        }, null);
        return;
      }
      if (message == Constants.NP_STOP_JOB)
      {
        this.Dispatcher.Invoke(() =>
        {
          if (workstate == WorkStates.runningJob)
            JobStop(true);
        }, null);
        return;
      }
      if (message == Constants.NP_CLOSEWINDOW)
      {
        this.Dispatcher.Invoke(() =>
        {
          if (workstate == WorkStates.runningJob)
            JobStop(true);
          Close();
        }, null);
        return;
      }
      // The payload is the 15-character job identifier followed directly by the name, the format
      // btnChangeJobName_Click sends; only payloads longer than 16 characters whose identifier
      // equals jobIdentifier are applied. Example: a matching identifier followed by "Test" gives
      // the name "Test".
      if (message.StartsWith(Constants.NP_IDANDJOBNAME))
      {
        if (message.Length > Constants.NP_IDANDJOBNAME.Length)
        {
          string idAndJobName = message.Remove(0, Constants.NP_IDANDJOBNAME.Length);
          if (idAndJobName.Length > 16)
          {
            string id = idAndJobName.Remove(15);
            string name = idAndJobName.Remove(0, 15);
            if (id == jobIdentifier)
            {
              this.Dispatcher.Invoke(new Action(() =>
              {
                jobName = name;
                tbJobName.Text = jobName;
                this.Title = dictionary.Translate("WindowTitleCM") + " " + jobName;
              }));
            }
          }
        }
        return;
      }
      if (message.StartsWith(Constants.NP_RESET_TOTAL))
      {
        if (message.Length > Constants.NP_RESET_TOTAL.Length)
        {
          // The payload is unit ID and channel name separated by ";;;", so "U1;;;Flow" gives unit
          // "U1" and channel "Flow"; a payload without the separator is ignored.
          string data = message.Remove(0, Constants.NP_RESET_TOTAL.Length);
          int delimiterIndex = data.IndexOf(";;;");
          if (delimiterIndex != -1)
          {
            string unitId = data.Remove(delimiterIndex);
            string channelName = data.Remove(0, delimiterIndex + 3);
            ResetTotal(unitId, channelName);
          }
        }
      }
      else if (message.StartsWith(Constants.NP_SET_VALUE))
      {
        if (message.Length > Constants.NP_SET_VALUE.Length)
        {
          string data = message.Remove(0, Constants.NP_SET_VALUE.Length);
          // The payload is unit ID, channel name and value separated by ";;;", so
          // "U1;;;Flow;;;12.5" sets 12.5 on that channel; a value that does not convert to a
          // double is ignored.
          string[] pars = data.Split(new string[] { ";;;" }, StringSplitOptions.None);
          string unitId = pars[0];
          string channelName = pars[1];
          string valueStr = pars[2];
          if (ConvertDouble.TryConvertToDouble(valueStr, out double value))
          {
            SetValue(unitId, channelName, value);
          }
        }
      }
      else if (message.StartsWith(Constants.NP_SENDJOBSETTINGS))
      {
        // Answers a settings request with the current workstate, the selected unit IDs each
        // followed by ";", and the job identifier, in that order.
        string unitListString = "";
        foreach (cm.ucUnitField uui in lvReaders.Items)
        {
          if (uui.unit.isSelected)
            unitListString += uui.unit.id + ";";
        }
        NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
        NamedPipe_SendToDMS(Constants.NP_UNITLIST + unitListString);
        NamedPipe_SendToDMS(Constants.NP_JOBIDENTIFIER + jobIdentifier);
      }
      else if (message.StartsWith(Constants.NP_RESET_LATCH))
      {
        if (message.Length > Constants.NP_RESET_LATCH.Length)
        {
          string data = message.Remove(0, Constants.NP_RESET_LATCH.Length);
          int delimiterIndex = data.IndexOf(";;;");
          if (delimiterIndex != -1)
          {
            string unitId = data.Remove(delimiterIndex);
            string channelName = data.Remove(0, delimiterIndex + 3);
            ResetLatch(unitId, channelName);
          }
        }
      }

    }

    /// <summary>
    /// A new NamedPipes sender is created per message and sends it to the pipe named DMS.
    /// </summary>
    public void NamedPipe_SendToDMS(string message)
    {
      NamedPipes namedPipes = new NamedPipes();
      namedPipes.logMessage += NamedPipe_logMessage;
      namedPipes.Send(message, "DMS", 100);
    }

    private void NamedPipe_logMessage(string message)
    {
      if (myLog != null)
        myLog.Save(message);
    }

    #endregion

    #region USER INTERFACE

    #region Tab1
    /// <summary>
    /// Reads UnitList.txt from the units folder into the given list; the reader reports success
    /// with the string "true", any other result is logged as the fault text, and only on success is
    /// the list sorted by ID.
    /// </summary>
    public bool ReadUnitListFile(List<UnitListType> _unitList)
    {
      bool success = true;
      var ul = new dmslib.UnitList();
      myLog.Save("ReadingUnitListFile");
      string result = ul.ReadFromFile(Path.Combine(mainData.mainDirectoryPath, mainData.unitsFolder, "UnitList.txt"), _unitList, dictionary);
      if (result == "true")
      {
        myLog.Save("ReadingUnitListFile OK");
      }
      else
      {
        myLog.Save("ReadingUnitListFile Fault");
        myLog.Save(result);
        success = false;
      }
      if (success)
        ul.SortByID(_unitList);
      return success;
    }

    /// <summary>
    /// Moves on to the next tab only if at least one unit is selected; otherwise a warning is shown
    /// and the tab stays.
    /// </summary>
    private void btnNext1_Click(object sender, RoutedEventArgs e)
    {
      bool selected = false;
      foreach (UnitListType unit in unitList)
      {
        if (unit.isSelected)
        {
          selected = true;
        }
      }
      if (selected)
      {
        tcMainTab.SelectedIndex++;
        Tab1Init();
      }
      else
      {
        MessageBox.Show(dictionary.Translate("NoUnitSelected"), dictionary.Translate("Warning!"));
      }
    }

    /// <summary>
    /// Serializes ldData to the server config file in the temp folder, the same file Window_Closing
    /// deletes.
    /// </summary>
    private void SaveSettings()
    {
      string filepath = Path.Combine(mainData.mainDirectoryPath, mainData.LSTempFolder, Globals.serverConfigFileName);
      Serialization.SerializeObject(filepath, ldData);

    }

    /// <summary>
    /// Returns the Value of the selected period in milliseconds, or 1000 when the combo box does
    /// not exist yet or nothing is selected.
    /// </summary>
    private int GetRecordingPeriod()
    {
      if (cbRecordingPeriod == null)
        return 1000;
      RecordingPeriodsType recordingPeriod = cbRecordingPeriod.SelectedItem as RecordingPeriodsType;
      if (recordingPeriod != null)
      {
        return recordingPeriod.Value;
      }
      else
      {
        return 1000;
      }
    }

    /// <summary>
    /// Changing the period while recording takes effect on the next timer_tick2 tick, which sees
    /// the new RecordingPeriod differ from previousRecordingPeriod and reschedules.
    /// </summary>
    private void cbRecordingPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      ldData.dataReaderSettings.RecordingPeriod = GetRecordingPeriod();
      SaveSettings();
    }

    /// <summary>
    /// Disables the window, builds the unit fields on the dispatcher after 100 ms, then calls
    /// NewJob one second later; NewJob returns unless btnNewJob.Opacity is 1, and that opacity is
    /// set through BeginInvoke calls queued by RefreshButtonsBackgroundsAndOpacity.
    /// </summary>
    private void Tab1InitAndNewJob()
    {
      this.IsEnabled = false;
      Task.Run(() => {
        Task.Delay(100).Wait();
        this.Dispatcher.Invoke(() => {
          Tab1Init2();
          RefreshButtonsBackgroundsAndOpacity();
          this.IsEnabled = true;
        } );
        Task.Delay(1000).Wait();
        this.Dispatcher.Invoke(() => {
          NewJob(true, false);
        } );
      });
    }

    /// <summary>
    /// Same as Tab1InitAndNewJob without the automatic NewJob; the window stays disabled until the
    /// fields are built, which also blocks Window_Closing.
    /// </summary>
    private void Tab1Init()
    {
      this.IsEnabled = false;

      Task.Run(() => {
        Task.Delay(100).Wait();
        this.Dispatcher.Invoke(() => {
          Tab1Init2();
          RefreshButtonsBackgroundsAndOpacity();
          this.IsEnabled = true;
        } );
      } );
    }
    /// <summary>
    /// Fills the period combo with 11 entries from 100 ms to 1 h, selects the entry matching the
    /// saved RecordingPeriod and falls back to index 2 (1 s) with RecordingPeriod set to 1000 when
    /// no entry matches.
    /// </summary>
    private void Tab1Init2()
    {
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "100 " + dictionary.Translate("milisecond(short)"), Value = 100 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "500 " + dictionary.Translate("milisecond(short)"), Value = 500 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "1 " + dictionary.Translate("second(short)"), Value = 1000 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "2 " + dictionary.Translate("second(short)"), Value = 2000 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "3 " + dictionary.Translate("second(short)"), Value = 3000 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "5 " + dictionary.Translate("second(short)"), Value = 5000 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "10 " + dictionary.Translate("second(short)"), Value = 10000 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "1 " + dictionary.Translate("min"), Value = 60 * 1000 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "10 " + dictionary.Translate("min"), Value = 10 * 60 * 1000 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "30 " + dictionary.Translate("min"), Value = 30 * 60 * 1000 });
      cbRecordingPeriod.Items.Add(new RecordingPeriodsType() { Name = "1 " + dictionary.Translate("hour(short)"), Value = 60 * 60 * 1000 });
      if (ldData.dataReaderSettings.RecordingPeriod > 0)
      {
        foreach (RecordingPeriodsType item in cbRecordingPeriod.Items)
        {
          if (item.Value == ldData.dataReaderSettings.RecordingPeriod)
          {
            cbRecordingPeriod.SelectedItem = item;
            break;
          }
        }
      }
      if (cbRecordingPeriod.SelectedIndex == -1)
      {
        cbRecordingPeriod.SelectedIndex = 2;
        ldData.dataReaderSettings.RecordingPeriod = 1000;
      }
      Title = dictionary.Translate("WindowTitleCM");

      string unitListString = "";
      // Creates one field per unit and wires its port events to this window; ports are started on
      // thread-pool tasks, all of them when there is no settings file and only the selected ones
      // when there is.
      foreach (UnitListType unit in unitList)
      {
        ucUnitField unitField = new ucUnitField(unit, mainData, dictionary, ucUnitField.DisplayModes.SelectingUnits);
        unitField.dataPort.logMessage += dataPort_logMessage;
        unitField.dataPort.dataReceived += dataPort_dataReceived;
        unitField.selectionChanged += unitField_selectionChanged;
        unitField.dataPort.dataRepeated += dataPort_dataRepeated;
        unitField.dataPort.portConnected += DataPort_portConnected;
        unitField.dataPort.receivedData += DataPort_receivedData;
        unitField.dataPort.unitUidChanged += DataPort_unitUidChanged;
        lvReaders.Items.Add(unitField);
        unitField.ShowControl = false;
        if (!File.Exists(currentSettingsFilepath) || unit.isSelected)
        {
          Task.Run(() => {
            System.Diagnostics.Debug.WriteLine("Start unit " + unit.name);
            unitField.dataPort.Start();
          });
        }
        unitListString += unit.id + ";";
      }

      // After the fields exist the window waits for a new job, which makes only the New Job button
      // active.
      workstate = WorkStates.dataTransferReady;
      RefreshButtonsBackgroundsAndOpacity();
    }

    /// <summary>
    /// While recording, a uid change on a port is stored for the current job under the port's unit
    /// ID.
    /// </summary>
    private void DataPort_unitUidChanged(DataReaderPort port, string newUid)
    {
      if(workstate == WorkStates.runningJob)
      {
        DB dB = new DB(SQLData.connectionParameters, Instance.mainData);
        dB.UpdateUnitListUid(jobIdentifier, port.unit.id, port.unit.uid);
      }
    }

    /// <summary>
    /// Only event and diagnostic messages are kept; each becomes an EventLogger.EventType stamped
    /// with the local time and marked read-only, and it is appended only if CheckIfEventExists
    /// finds no match in the list.
    /// </summary>
    private void DataPort_receivedData(DataReaderPort port, object incomingData)
    {
      if(incomingData is PLCComm.DataPort.EventOrDiagnosticMessage)
      {
        // message is event or diagnostic message
        PLCComm.DataPort.EventOrDiagnosticMessage message = incomingData as PLCComm.DataPort.EventOrDiagnosticMessage;
        EventLogger.EventType eventType = new EventLogger.EventType();
        eventType.Datetime = dateTimeNow.Get;
        eventType.Text = message.GetMessageOrDefault(dictionary.inFiveCHarLanguage);
        eventType.SenderDateTimeUTC = message.dateAndTimePLC;
        eventType.SenderEventID = (int)message.id;
        eventType.TypeOfEventInt = (int)message.eventType;
        eventType.EventStateInt = (int)message.eventState;
        eventType.MessageCode = message.messageCode;
        eventType.SenderName = port.unit.nameTranslation;
        eventType.SenderUID = port.unit.uid;
        eventType.IsReadOnly = true;
        // limited save of eventsAndDiagMessagges
        lock (eventsAndDiagMessagges)
        {
          if(!EventLogger.CheckIfEventExists(eventType, eventsAndDiagMessagges))
          {
            eventsAndDiagMessagges.Add(eventType);
            // At 1100 entries the oldest 100 are dropped and savedEventId is lowered by 100,
            // floored at 0, so it still indexes the same entry. Example: savedEventId 1050 becomes
            // 950; at 40 it becomes 0 and the unsaved entries among the dropped ones are gone.
            if(eventsAndDiagMessagges.Count >= 1100)
            {
              var delitems = 100;
              eventsAndDiagMessagges.RemoveRange(0, delitems);
              savedEventId = Math.Max(0, savedEventId - delitems);
            }
          }
        }
      }
    }

    /// <summary>
    /// While recording, a reconnected CPCOM unit has its uid stored for the current job, the same
    /// call DataPort_unitUidChanged makes.
    /// </summary>
    private void DataPort_portConnected(DataReaderPort port)
    {
      if (workstate == WorkStates.runningJob)
      {
        UnitList.Connections connectionType = UnitList.GetConnection(port.unit.connectionType);
        if (connectionType == UnitList.Connections.CPCOM)
        {
          DB dB = new DB(SQLData.connectionParameters, Instance.mainData);
          dB.UpdateUnitListUid(jobIdentifier, port.unit.id, port.unit.uid);
        }
      }
    }

    /// <summary>
    /// With the one-unit licence, every field except the one whose selection changed is unselected.
    /// </summary>
    private void unitField_selectionChanged(DataReaderPort port)
    {
      if (onlyOneUnit)
      {
        for (int i = lvReaders.Items.Count - 1; i >= 0; i--)
        {
          cm.ucUnitField uui = lvReaders.Items[i] as cm.ucUnitField;
          if (uui.dataPort != port)
          {
            uui.UnselectUnit();
          }
        }
      }
      RefreshButtonsBackgroundsAndOpacity();
    }

    /// <summary>
    /// Checked shows every field; unchecked shows only fields that are selected or whose port
    /// status is OK.
    /// </summary>
    private void cbShowOffline_Click2(object sender, RoutedEventArgs e)
    {
      if (lvReaders.Items.Count > 0)
      {
        foreach (cm.ucUnitField uui in lvReaders.Items)
        {
          if ((bool)cbShowOffline2.IsChecked)
            uui.ShowControl = true;
          else
          {
            if (uui.unit.isSelected || uui.dataPort.DataPortInfo.Status == DataReaderPort.Statuses.OK)
              uui.ShowControl = true;
            else uui.ShowControl = false;
          }
        }
      }
      RefreshButtonsBackgroundsAndOpacity();
    }
    #endregion

    /// <summary>
    /// Opacity 1 is the marker RefreshButtonsBackgroundsAndOpacity uses for an active button, so a
    /// dimmed button ignores clicks.
    /// </summary>
    private void btnNewJob_Click(object sender, RoutedEventArgs e)
    {
      if (btnNewJob.Opacity != 1)
        return;
      NewJob(true, true);
    }

    /// <summary>
    /// A second click while recording is ignored; Topmost is cleared before starting.
    /// </summary>
    private void btnStart_Click(object sender, RoutedEventArgs e)
    {
      if (btnStart.Opacity != 1)
        return;
      if (workstate == WorkStates.runningJob)
        return;
      
      Topmost = false;
      JobStart(true, false);
    }

    /// <summary>
    /// Pausing is refused in states where nothing is recording yet or already paused, and otherwise
    /// needs confirmation.
    /// </summary>
    private void btnPause_Click(object sender, RoutedEventArgs e)
    {
      if (btnPause.Opacity != 1)
        return;
      if (workstate == WorkStates.pauzed)
        return;
      if (workstate == WorkStates.databaseClearReady)
          return;
      if (workstate == WorkStates.dataTransferReady)
        return;
      if (workstate == WorkStates.databaseReady)
        return;
      if (MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToPauseCurrentSession"), dictionary.Translate("Pause")))
      {
        JobPause(true);
      }
    }

    /// <summary>
    /// Stopping is refused before recording has started or after it has finished, and otherwise
    /// needs confirmation; the offline checkbox is disabled afterwards.
    /// </summary>
    private void btnStop_Click(object sender, RoutedEventArgs e)
    {
      if (btnStop.Opacity != 1)
        return;
      if (workstate == WorkStates.workFinished)
        return;
      if (workstate == WorkStates.databaseClearReady)
        return;
      if (workstate == WorkStates.dataTransferReady)
        return;
      if (workstate == WorkStates.databaseReady)
        return;
      if (MyMessageBox.ShowWindow(this, dictionary.Translate("AreYouSureYouWantToStopCurrentSession"), dictionary.Translate("Stop")))
      {
        JobStop(true);
        cbShowOffline2.IsEnabled = false;
      }
    }

    /// <summary>
    /// Clearing is offered only while paused; result 1 is the second button,
    /// ClearDataFromCurrentJob, and any other result leaves the data untouched.
    /// </summary>
    private void btnClear_Click(object sender, RoutedEventArgs e)
    {
      if (btnClear.Opacity != 1)
        return;
      if (workstate != WorkStates.pauzed)
        return;
      List<string> buttons = new List<string>();
      buttons.Add(dictionary.Translate("Exit"));
      buttons.Add(dictionary.Translate("ClearDataFromCurrentJob"));
      int result = MyMessageBox.ShowWindow(this, dictionary.Translate("ChooseAction"), dictionary.Translate("ClearData"), buttons);
      if (result == 1)
      {
        JobClear(true);
      }
    }

    /// <summary>
    /// Prepares the unit list for a job: enforces the one-unit limit, drops unselected fields,
    /// reports the final list and state to DMS, persists settings, and then either waits for unit
    /// uids or creates the job at once.
    /// </summary>
    public void NewJob(bool btnPushed, bool SendToSecondary)
  {
      if (btnNewJob.Opacity != 1)
        return;
      // SET ONLY ONE
      if (onlyOneUnit)
      {
        bool selectionSet = false;
        for (int i = lvReaders.Items.Count - 1; i >= 0; i--)
        {
          cm.ucUnitField uui = lvReaders.Items[i] as cm.ucUnitField;
          if (uui.unit.isSelected && !selectionSet)
            selectionSet = true;
          else
            uui.UnselectUnit();
        }
      }

      // Selected fields switch to recording preview; the others are stopped and removed from
      // lvReaders, and the backward loop keeps removal from shifting fields not yet visited.
      for (int i = lvReaders.Items.Count - 1; i >= 0; i--)
    {
        cm.ucUnitField uui = lvReaders.Items[i] as cm.ucUnitField;
      if (uui.unit.isSelected)
      {
        uui.SetDisplayMode(ucUnitField.DisplayModes.RecordingPreview);
        uui.unit.isSelected = true;
        uui.ShowControl = true;
      }
      else
      {
        uui.Stop();
        uui.ShowControl = false;
        lvReaders.Items.Remove(uui);
      }
    }
      string unitListString = "";
      foreach (cm.ucUnitField uui in lvReaders.Items)
      {
        if (uui.unit.isSelected)
          unitListString += uui.unit.id + ";";
      }
      NamedPipe_SendToDMS(Constants.NP_UNITLIST + unitListString);
      NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
    colConnect.Visibility = Visibility.Collapsed;
      cbShowOffline2.Visibility = Visibility.Collapsed;

      SaveSettings();
      int timeout1 = GetWaitingForMACTimeout();
      
      // Waiting for uids happens only in work modes 3 and 4 with a positive timeout; every other
      // case creates the job immediately.
      if (timeout1 > 0 && (jobType == 3 || jobType == 4))
      {
        RefreshButtonsBackgroundsAndOpacity();
        WaitForMacAndStartJob(btnPushed, timeout1);
      }
      else
        NewJobStart(btnPushed);
    }
    /// <summary>
    /// Runs on a task: shows the connecting overlay, collects selected CPCOM units on the
    /// dispatcher and checks once per second until each has a non-blank uid or timeoutSec has
    /// counted down to 0, then hides the overlay and calls NewJobStart on the dispatcher. Example:
    /// with a timeout of 5 and the uid arriving after 2 s, the job starts after about 2 s.
    /// </summary>
    void WaitForMacAndStartJob(bool btnPushed, int timeoutSec)
    {
      new Task(() => {
        this.Dispatcher.Invoke(() =>
        {
          gdConnecting.Visibility = Visibility.Visible;
          tcMainTab.IsEnabled = false;
        });
        var connectingUnits = new List<UnitListType>();
        this.Dispatcher.Invoke(() =>
        {
          foreach (ucUnitField unitField in lvReaders.Items)
          {
            if (unitField.unit.isSelected)
            {
              UnitList.Connections connectionType = UnitList.GetConnection(unitField.unit.connectionType);
              if (connectionType == UnitList.Connections.CPCOM)
                connectingUnits.Add(unitField.unit);
            }
          }
        });
        int timeout = timeoutSec;
        while (connectingUnits.Exists(x => (string.IsNullOrWhiteSpace(x.uid) && timeout > 0)))
        {
          Task.Delay(TimeSpan.FromSeconds(1)).Wait();
          timeout--;
        }
        this.Dispatcher.Invoke(() =>
        {
          gdConnecting.Visibility = Visibility.Collapsed;
          tcMainTab.IsEnabled = true;
          NewJobStart(btnPushed);
        });

      }).Start();
    }

    /// <summary>
    /// Creates the job: resets counters unless disabled, enters creatingDatabase, picks the default
    /// job name and lets CreateDatabase assign jobIdentifier, which is then handed to every
    /// selected field and to a new Geolocation started for that job.
    /// </summary>
    private void NewJobStart(bool btnPushed)
    {
      if (!dmhSettings.dmhSettings.DisableTotalsResetByStart) ResetCounters();
      workstate = WorkStates.creatingDatabase;
      NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
      RefreshButtonsBackgroundsAndOpacity();
      myLog.Save("JobStatus: " + workstate.ToString());
      jobName = GetDefaultJobName();
      // Cleared before CreateDatabase so nothing keeps the previous job's identifier while the new
      // one is being created.
      jobIdentifier = "";
      CreateDatabase(btnPushed);
      foreach (ucUnitField unitField in lvReaders.Items)
      {
        if(unitField.unit.isSelected)
        {
          unitField.JobIdentifier = jobIdentifier;
        }
      }

      if (geolocation != null)
        geolocation.Stop();
      geolocation = new Geolocation(5, mainData);
      geolocation.Start(jobIdentifier);
    }

    /// <summary>
    /// Start recording data
    /// </summary>
    public void JobStart(bool SendToSecondary, bool autostart = false)
    {
      // The autostart path skips the dimmed-button check, since it runs inside CreateDatabase
      // before the queued opacity changes are applied.
      if (btnStart.Opacity != 1 && !autostart)
        return;  
      if (workstate == WorkStates.runningJob)
        return;
      // Counters are reset only when starting a freshly prepared job, so resuming from pause keeps
      // the running totals.
      if (workstate == WorkStates.databaseReady)
      {
        if (!dmhSettings.dmhSettings.DisableTotalsResetByStart) ResetCounters();
      }
      myLog.Save("step 1");
      // Selected fields get their connect box checked; for unselected fields the connect box
      // decides the selection. Every selected field is started in Recording mode and all fields
      // collapse their extra details.
      foreach (ucUnitField uui in lvReaders.Items)
      {
        if (uui.unit.isSelected)
          uui.cbConnect.IsChecked = true;
        else
          uui.unit.isSelected = (bool)uui.cbConnect.IsChecked;
        if (uui.unit.isSelected)
        {
          uui.Start();
          uui.SetDisplayMode(ucUnitField.DisplayModes.Recording);
        }
        uui.ShowMore = false;
      }
      myLog.Save("step 2");
      // The job start time is written only for a new or cleared job, so resuming from pause keeps
      // the original jobStartDateTime used for elapsed time and event clamping.
      if (workstate == WorkStates.databaseReady || workstate == WorkStates.databaseClearReady)
        SaveStartJobData();
      myLog.Save("step 3");
      workstate = WorkStates.runningJob;
      RefreshButtonsBackgroundsAndOpacity();
      myLog.Save("JobStatus: " + workstate.ToString());
      NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
      // The window minimizes one second after recording starts, via a task that marshals back to
      // the dispatcher.
      Task task1 = new Task(() =>
      {
        Thread.Sleep(1000);
        this.Dispatcher.Invoke(new Action(() =>
        {
          this.WindowState = WindowState.Minimized;
        }));
      });
      task1.Start();
    }

    /// <summary>
    /// Pauses every selected field and reports pauzed; timer_tick2 then writes one zero record for
    /// the moment of pausing.
    /// </summary>
    public void JobPause(bool SendToSecondary)
    {
      if (btnPause.Opacity != 1)
        return;
      if (workstate == WorkStates.pauzed)
        return;
      if (workstate == WorkStates.databaseClearReady)
        return;

      foreach (ucUnitField uui in lvReaders.Items)
      {
        if (uui.unit.isSelected)
        {
      uui.Pause();
    }
      }
      workstate = WorkStates.pauzed;
      RefreshButtonsBackgroundsAndOpacity();
      myLog.Save("JobStatus: " + workstate.ToString());
      NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
    }

    /// <summary>
    /// Returns when the Stop button is dimmed. Otherwise it discards buffered events, returns all
    /// fields to selection mode, enters workFinished, stores the stop time and the data total and
    /// stops geolocation; the transfer thread ends by itself once both record buffers are empty in
    /// this state.
    /// </summary>
    public void JobStop(bool SendToSecondary)
    {
      if (btnStop.Opacity != 1)
        return;
      lock (eventsAndDiagMessagges)
      {
        eventsAndDiagMessagges.Clear();
        savedEventId = 0;
      }
      colConnect.Visibility = Visibility.Visible;
      cbShowOffline2.Visibility = Visibility.Visible;
      cbShowOffline2.IsChecked = false;

      foreach (ucUnitField uui in lvReaders.Items)
      {
        uui.SetDisplayMode(ucUnitField.DisplayModes.SelectingUnits);
    }
      workstate = WorkStates.workFinished;
      RefreshButtonsBackgroundsAndOpacity();
      SaveStopJobData();
      myLog.Save("JobStatus: " + workstate.ToString());
      NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
      if (geolocation != null)
        geolocation.Stop();
    }

    /// <summary>
    /// Shows the clearing dialog for the current job while in clearingData; after a confirmed
    /// clear, counters are reset unless disabled and the job moves to databaseClearReady, from
    /// which Start is possible again.
    /// </summary>
    public void JobClear(bool SendToSecondary)
    {
      workstate = WorkStates.clearingData;
      NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
      if (ClearingData.ShowWindow(this, jobIdentifier))
      {
        if (!dmhSettings.dmhSettings.DisableTotalsResetByStart) ResetCounters();
        workstate = WorkStates.databaseClearReady;
      }
      RefreshButtonsBackgroundsAndOpacity();
      NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
    }

    /// <summary>
    /// Stamps jobStartDateTime with the current time, which also feeds the elapsed-time display,
    /// the event timestamp clamp and the cloud export query, and returns the result of
    /// DB.UpdateJobListTable for this job.
    /// </summary>
    public bool SaveStartJobData()
    {
      jobStartDateTime = dateTimeNow.Get;
      DB dB = new DB(SQLData.connectionParameters, Instance.mainData);
      return dB.UpdateJobListTable(jobIdentifier, jobStartDateTime);
    }

    /// <summary>
    /// Passes the stop time and totalDataReceived divided by 1000 to DB.UpdateJobListTable for the
    /// current job.
    /// </summary>
    private void SaveStopJobData()
    {
      DB dB = new DB(SQLData.connectionParameters, Instance.mainData);
      dB.UpdateJobListTable(jobIdentifier, dateTimeNow.Get, totalDataReceived / 1000);
    }

    /// <summary>
    /// Collects the selected fields' units and DAS channel lists into two parallel lists, where
    /// entry i of each belongs to the same unit, derives jobIdentifier from the current time and
    /// passes everything to DB.CreateAllTables. On success the job becomes databaseReady and the
    /// identifier is sent; on failure the message is shown and logged, "ERROR" is sent as
    /// identifier and the window closes.
    /// </summary>
    private void CreateDatabase(bool btnPushed)
    {
      // The button border stays dimmed and disabled until creation succeeds, so no other button
      // acts on a half-created job.
      bdButtons.IsEnabled = false;
      bdButtons.Opacity = 0.3;
      states result = states.init;
      DB dB = new DB(mainData);
      List<UnitListType> unitList = new List<UnitListType>();
      List<List<ChannelListType>> clistListDAS = new List<List<ChannelListType>>();
      foreach (cm.ucUnitField uui in lvReaders.Items)
      {
        if (uui.unit.isSelected)
        {
          unitList.Add(uui.dataPort.unit);
          clistListDAS.Add(uui.dataPort.dataReaderChannelList.channelListDAS);
        }
      }
      string message = "";
      bool creationFailed = false;
      DateTime idtime = dateTimeNow.Get;
      jobIdentifier = DB.GetIdentifier(idtime);
      if (!dB.CreateAllTables(jobIdentifier, unitList, clistListDAS, jobName, dictionary, jobType, ref message))
        creationFailed = true;
      if (!creationFailed)
      {
        result = states.databaseReady;
        DatabaseReady(result);
        NamedPipe_SendToDMS(Constants.NP_JOBIDENTIFIER + jobIdentifier);
        tbJobName.Text = jobName;
        bdButtons.IsEnabled = true;
        bdButtons.Opacity = 1;
        NamedPipe_SendToDMS(Constants.NP_STATUS + workstate.ToString());
        if (autostart)
        {
          myLog.Save("Autostart");
          JobStart(false, autostart);
          autostart = false;
        }
      }
      else
      {
        MessageBox.Show(message);
        myLog.Save(message);
        NamedPipe_SendToDMS(Constants.NP_JOBIDENTIFIER + "ERROR");
        this.Close();
      }
    }

    /// <summary>
    /// Sets the title and databaseReady, zeroes the data total, fixes the current combo period into
    /// ldData and previousRecordingPeriod, and starts the transfer thread if it is not already
    /// running.
    /// </summary>
    private void DatabaseReady(states result)
    {
      this.Title = dictionary.Translate("WindowTitleCM") + " " + jobName;
      workstate = WorkStates.databaseReady;
      RefreshButtonsBackgroundsAndOpacity();
      myLog.Save("JobStatus: " + workstate.ToString());
      totalDataReceived = 0;
      previousRecordingPeriod = GetRecordingPeriod();
      ldData.dataReaderSettings.RecordingPeriod = previousRecordingPeriod;
      DataTransferManager();

    }

    /// <summary>
    /// Maps workstate to button colours and opacity, where opacity 1 means clickable: no selected
    /// unit dims everything; dataTransferReady and creatingDatabase allow New Job; runningJob
    /// allows Start, Pause and Stop; pauzed adds Clear; databaseReady and databaseClearReady allow
    /// Start and Pause; workFinished allows New Job; clearingData allows none. Opacity changes are
    /// queued with BeginInvoke, so Opacity read on the dispatcher right after this call still holds
    /// old values.
    /// </summary>
    private void RefreshButtonsBackgroundsAndOpacity()
    {
      bool anyUnitSelected = false;
      foreach (cm.ucUnitField uui in lvReaders.Items)
      {
        if (uui.unit.isSelected)
        {
          anyUnitSelected = true;
          break;
        }
      }
      if (!anyUnitSelected)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightGray; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 0.2; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.LightGray; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 0.2; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.LightGray; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 0.2; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.LightGray; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 0.2; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightGray; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 0.2; }));
        btnChangeJobName.IsEnabled = false;
      }
      else if (workstate == WorkStates.dataTransferReady)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightBlue; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 1; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.LightGray; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 0.2; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.LightGray; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 0.2; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.LightGray; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 0.2; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightGray; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 0.2; }));
        btnChangeJobName.IsEnabled = false;
    }
      else if (workstate == WorkStates.creatingDatabase)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightBlue; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 1; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.LightGray; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 0.2; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.LightGray; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 0.2; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.LightGray; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 0.2; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightGray; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 0.2; }));
        btnChangeJobName.IsEnabled = false;
    }
      else if (workstate == WorkStates.runningJob)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightGray; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 0.2; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.Green; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 1; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.LightGray; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 1; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.LightGray; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 1; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightGray; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 0.2; }));
      }
      else if (workstate == WorkStates.pauzed)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightGray; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 0.2; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.LightGray; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 1; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.Yellow; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 1; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.LightGray; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 1; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightGray; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 1; }));
        btnChangeJobName.IsEnabled = true;
      }
      else if (workstate == WorkStates.databaseReady)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightGray; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 0.2; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.LightGray; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 1; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.Yellow; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 1; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.LightGray; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 0.2; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightGray; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 0.2; }));
        btnChangeJobName.IsEnabled = true;
      }
      else if (workstate == WorkStates.workFinished)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightGray; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 1; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.LightGray; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 0.2; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.LightGray; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 0.2; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.Red; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 0.2; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightGray; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 0.2; }));
        btnChangeJobName.IsEnabled = true;
      }
      else if (workstate == WorkStates.clearingData)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightGray; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 0.2; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.LightGray; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 0.2; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.LightGray; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 0.2; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.LightGray; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 0.2; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightBlue; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 0.2; }));
        btnChangeJobName.IsEnabled = true;
      }
      else if (workstate == WorkStates.databaseClearReady)
      {
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Background = Brushes.LightGray; }));
        btnNewJob.Dispatcher.BeginInvoke(new Action(() => { btnNewJob.Opacity = 0.2; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Background = Brushes.LightGray; }));
        btnStart.Dispatcher.BeginInvoke(new Action(() => { btnStart.Opacity = 1; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Background = Brushes.Yellow; }));
        btnPause.Dispatcher.BeginInvoke(new Action(() => { btnPause.Opacity = 1; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Background = Brushes.LightGray; }));
        btnStop.Dispatcher.BeginInvoke(new Action(() => { btnStop.Opacity = 0.2; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Background = Brushes.LightGray; }));
        btnClear.Dispatcher.BeginInvoke(new Action(() => { btnClear.Opacity = 0.2; }));
        btnChangeJobName.IsEnabled = true;
      }
    }

    /// <summary>
    /// Demo-mode countdown: with programStartDateTime left at its default nothing happens;
    /// otherwise a running job is stopped once 10 minutes have passed since program start, and the
    /// label shows the remaining whole seconds. Example: 9 min 30 s elapsed shows "(30)".
    /// </summary>
    private void timer_tick(object sender, EventArgs e)
    {
      TimeSpan maxTimeSpan = TimeSpan.FromMinutes(10);
      if (programStartDateTime != default(DateTime))
      {
        TimeSpan delta = dateTimeNow.Get - programStartDateTime;
        if (workstate == WorkStates.runningJob)
        {
          if (delta > maxTimeSpan)
          {
            JobStop(true);
          }
        }
        if (delta < maxTimeSpan)
        lblDemoModeTimeout.Content = "(" + ((int)(maxTimeSpan - delta).TotalSeconds).ToString() + ")";
        else
          lblDemoModeTimeout.Content = "(0)";
      }
    }

    /// <summary>
    /// Runs every 10 ms on the dispatcher: schedules and writes recording samples, computes the
    /// period progress bar, derives the error/warning colour from port states, updates totals and
    /// unit status, and once per second change updates elapsed time, CPU and database size.
    /// </summary>
    private void timer_tick2(object sender, EventArgs e)
    {
      DateTime timeNow = dateTimeNow.Get;
      double percentage = 0;
      //RECORDING - write data to buffer    &    refresh % progress bar
      if (workstate == WorkStates.runningJob)
      {
        if (ldData.dataReaderSettings.RecordingPeriod != previousRecordingPeriod)
        {
          previousRecordingPeriod = ldData.dataReaderSettings.RecordingPeriod;
          nextRecordDateTime = dateTimeNow.Get.AddMilliseconds(ldData.dataReaderSettings.RecordingPeriod);
        }
        // When a sample is due the schedule advances by one period; if that still lies in the past
        // the tick came more than a period late and the schedule restarts from now. Example:
        // period 1000 with the next sample due at 12:00:01.000 and a tick at 12:00:03.500 gives
        // 12:00:02.000, which is past, so the next becomes 12:00:04.500.
        if (timeNow >= nextRecordDateTime)
        {
          nextRecordDateTime = nextRecordDateTime.AddMilliseconds(ldData.dataReaderSettings.RecordingPeriod);
          if (nextRecordDateTime < timeNow)
            nextRecordDateTime = dateTimeNow.Get.AddMilliseconds(ldData.dataReaderSettings.RecordingPeriod);

          lock (dataList)
          {
            if (previousWorkstate == WorkStates.pauzed)  // if just released from pause, add data from pause instead for waiting another period
              AddDataToDataList(timeNow, true);
            else
              AddDataToDataList(timeNow);
          }
          SetOutputs();
        }
        // Progress is the share of the period already elapsed. Example: period 1000 ms with 250 ms
        // left gives 100 - 25 = 75, which becomes the width of rctTime.
        if (nextRecordDateTime > dateTimeNow.Get)
          percentage = 100 - (((nextRecordDateTime - dateTimeNow.Get).TotalMilliseconds) / ldData.dataReaderSettings.RecordingPeriod * 100);
        if (percentage < 0) percentage = 0;
      }
      else if (workstate == WorkStates.pauzed || workstate == WorkStates.workFinished)
      {
        //RECORDING JUST PAUSED - WRITE REMAINING DATA TO BUFFER
        if (workstate == WorkStates.pauzed && previousWorkstate == WorkStates.runningJob)
          lock (dataList)
            AddDataToDataList(timeNow, true);
        percentage = 0;
      }
      //DATA TRANSFER ERROR
      bool warning = false;
      // serverError is recomputed only while false: it becomes true when no unit port reports
      // anything but ERROR, which includes an empty unit list; otherwise any port in Warning or
      // ERROR turns the bar yellow.
      if (!serverError)
      {
        serverError = true;
        foreach (cm.ucUnitField uui in lvReaders.Items)
        {
          if (uui.dataPort.DataPortInfo.Status != DataReaderPort.Statuses.ERROR)
            serverError = false;
        }
        if (!serverError)
        {
          foreach (cm.ucUnitField uui in lvReaders.Items)
          {
            if (uui.dataPort.DataPortInfo.Status == DataReaderPort.Statuses.Warning || uui.dataPort.DataPortInfo.Status == DataReaderPort.Statuses.ERROR)
              warning = true;
          }
        }
      }
      //Data transfer progress bar UPDATE
      rctTime.Width = percentage;
      if (serverError)
        rctTime.Fill = Brushes.Red;
      else
      {
        if (warning)
          rctTime.Fill = Brushes.Yellow;
        else
          rctTime.Fill = Brushes.Green;
      }
      // Below 1,000,000 the total is shown in kB, otherwise in MB, both rounded to one decimal.
      // Example: 45,600 shows 45.6 kB and 1,234,000 shows 1.2 MB.
      if (totalDataReceived < 1000000)
        lblTotalDataReceived.Content = Math.Round(totalDataReceived / 1000, 1).ToString() + " " + dictionary.Translate("kiloBytes");
      else
        lblTotalDataReceived.Content = Math.Round(totalDataReceived / 1000000, 1).ToString() + " " + dictionary.Translate("MegaBytes");

      //Progress bar UPDATE
      foreach (cm.ucUnitField uui in lvReaders.Items)
      {
        if (workstate == WorkStates.runningJob)
        {
          if (uui.unit.isSelected)
            uui.RefreshDataPortInfo();
        }
        else
          uui.RefreshDataPortInfo();
        if (uui.dataPortInfo.Status == DataReaderPort.Statuses.OK)
          NamedPipe_SendToDMS(Constants.NP_STATUS_OK + uui.dataPort.unit.id);
        else if (uui.dataPortInfo.Status == DataReaderPort.Statuses.Warning)
          NamedPipe_SendToDMS(Constants.NP_STATUS_WARNING + uui.dataPort.unit.id);
        else
          NamedPipe_SendToDMS(Constants.NP_STATUS_ERROR + uui.dataPort.unit.id);
      }

      // The block runs once per change of the clock's second; the elapsed-time label is updated
      // only while recording or paused.
      if (timeNow.Second != previousDateTime.Second)
      {
        previousDateTime = timeNow;
        if (workstate == WorkStates.runningJob || workstate == WorkStates.pauzed)
        {
          if (GetElapsedTime(jobStartDateTime, out string elapsedTime))
            lblElapsedTime.Content = elapsedTime;
        }
        else
          lblElapsedTime.Content = "00:00:00";
        NamedPipe_SendToDMS(Constants.NP_DEBUG_MESSAGE + "Ping");
        // Every third second, or before the first size measurement, CPU usage is sampled and
        // smoothed. Example: previous 8 % and a new sample of 20 % give (24 + 20) / 4 = 11 %,
        // which exceeds 10 % and is logged with the private memory in MB.
        if (timeNow.Second % 3 == 0 || sizeDBUsedMB == -1)
        {

          Process[] localAll = Process.GetProcesses();
          double cpuUsage1 = 0;
          double memUsage1 = 0;
          if (perfCounter1 != null)
            cpuUsage1 = Math.Round((perfCounter1.NextValue() / Environment.ProcessorCount), 1);
          cpuUsage = Math.Round((cpuUsage * 3 + cpuUsage1) / 4, 1);
          if (perfCounter2 != null)
            memUsage1 = Math.Round((perfCounter2.NextValue() / 1000000));
          if (cpuUsage > 10)
          {
            if (myLog != null)
              myLog.Save("CPU usage: " + cpuUsage.ToString() + "% RAM Usage: " + memUsage1.ToString() + "MB");
          }
        }
        //DBsize/frequency
        if (timeNow.Second % 10 == 0 || sizeDBUsedMB == -1)
        {
          // The size query runs on a task, while CheckDBFreeSpace runs right away with the
          // previously stored size, so the free-space display uses the value from the preceding
          // measurement.
          Task task1 = new Task(() =>
          {
            if (DB.GetDatabaseSizeinMB(dmslib.DB.GetConnectionString(Instance.mainData), out double sizeMB))
            {
              this.sizeDBUsedMB = sizeMB;
            }
          });
          task1.Start();
          CheckDBFreeSpace();
        }
      }
      previousWorkstate = workstate;
    }

    /// <summary>
    /// Works in MB: SQLMaxDatabaseSize times 1000, minus the used size and a 100 MB reserve,
    /// floored at 0. Example: a maximum of 10 with 7400 MB used gives 2500 MB, shown as 2.5 GB.
    /// </summary>
    private void CheckDBFreeSpace()
    {
      if (sizeDBUsedMB <= 0)
        return;
      double dbMax = mainData.SQLMaxDatabaseSize * 1000;
      double dbFreeSizeMB = dbMax - sizeDBUsedMB - 100;  //reserve 100 MB for safety
      if (dbFreeSizeMB < 0) dbFreeSizeMB = 0;

      if (dbFreeSizeMB >= 1000)
      {
        lblDBFreeSpace.Content = Math.Round(dbFreeSizeMB / 1000, 1);
        lblDBFreeSpaceUnit.Content = dictionary.Translate("GigaBytes");
      }
      else
      {
        lblDBFreeSpace.Content = Math.Round(dbFreeSizeMB, 1);
        lblDBFreeSpaceUnit.Content = dictionary.Translate("MegaBytes");
      }

      // get sum of record sizes for all units
      double recordSizeTotal = 0;
      // Record sizes come from GetRecordSize in bytes and are divided by 1000 to give kB per
      // recording round for all selected units.
      foreach (cm.ucUnitField uui in lvReaders.Items)
      {
        if (uui.unit.isSelected)
        {
          recordSizeTotal += GetRecordSize(uui.dataPort.dataReaderChannelList.channelListDAS.Count)/1000;
        }
      }
      // 60000 divided by the period in milliseconds is the number of records per minute, so
      // freeSpaceMins is in minutes. Example: two units with 10 channels each give 0.186 kB per
      // round; at 1000 ms that is 60 rounds, 0.01116 MB per minute, and 2500 MB last about 224,000
      // minutes.
      double recordsCountPerHour = 60000d / GetRecordingPeriod();
      double recordingSizeMBPerHour = recordsCountPerHour * recordSizeTotal / 1000;
      if (recordingSizeMBPerHour > 0)
      {
        double freeSpaceMins = dbFreeSizeMB / recordingSizeMBPerHour;
        if (freeSpaceMins >= 60)
        {
          lblDBFreeSpaceHours.Content = Math.Round(freeSpaceMins / 60, 1).ToString();
          lblDBFreeSpaceHoursUnit.Content = dictionary.Translate("hour(short)");
        }
        else
        {
          lblDBFreeSpaceHours.Content = Math.Round(freeSpaceMins, 0).ToString();
          lblDBFreeSpaceHoursUnit.Content = dictionary.Translate("minute(short)");
        }

        if(freeSpaceMins >= freeSpaceWarningLevelsHours.Last() * 60)
        spFreeSpace.Background = Brushes.Transparent;
        else
          spFreeSpace.Background = Brushes.Red;

        // Levels are checked in ascending order and the first one crossed since the previous check
        // produces a single warning. Example: going from 100000 to 100 minutes is not below 60 but
        // is below 120, so the 2-hour warning fires.
        foreach (var level in freeSpaceWarningLevelsHours)
        {
          var levelMin = level * 60;
          if (previousFreeSpaceMins > levelMin && freeSpaceMins <= levelMin)
          {
            ActivateWindow();
            Topmost = false;
            myLog.Save("Actual DB size >= " + (sizeDBUsedMB / (mainData.SQLMaxDatabaseSize * 1000)).ToString("0%") + " Max recording time: <="
              + Math.Round(freeSpaceMins / 60, 0).ToString() + " hours");
            // The warning box runs on its own thread, so the 10 ms timer keeps running while it is
            // open.
            new Thread(() => System.Windows.Forms.MessageBox.Show(dictionary.Translate("ActualDatabaseSize") + " >= "
              + (sizeDBUsedMB / (mainData.SQLMaxDatabaseSize * 1000)).ToString("0%") + Environment.NewLine
              + dictionary.Translate("MaxRecordingTime") + ": <=" + Math.Round(freeSpaceMins / 60, 1).ToString() + " " + dictionary.Translate("hour(short)") + Environment.NewLine
              + dictionary.Translate("ArchiveOldJobsToReleaseDatabaseSpace"), dictionary.Translate("Warning")))
              .Start();
            break;
          }
        }
        previousFreeSpaceMins = freeSpaceMins;
        // When the rounded remaining time reaches 0 minutes during recording, the job is stopped
        // before the message is shown.
        if (Math.Round(freeSpaceMins, 0) <= 0)
        {
          if (workstate == WorkStates.runningJob)
          {
            ActivateWindow();
            Topmost = false;
            JobStop(false);
            myLog.Save("DB Full. Recording stopped!");
            MessageBox.Show(dictionary.Translate("RecordingStopped") + Environment.NewLine
              + dictionary.Translate("ActualDatabaseSize") + " >= "
              + (sizeDBUsedMB / (mainData.SQLMaxDatabaseSize * 1000)).ToString("0%") + Environment.NewLine
              + dictionary.Translate("ArchiveOldJobsToReleaseDatabaseSpace"), dictionary.Translate("Warning"));
          }
        }
      }
      else
        lblDBFreeSpaceHours.Content = "?";
    }


    #region THREAD DATA TRANSFER

    /// <summary>
    /// Bytes per record: 8 for the timestamp plus 8.5 per channel; 10 channels give 93 bytes.
    /// </summary>
    private double GetRecordSize(int numberOfChannels)
    {
      return 8 + numberOfChannels*8.5; // Bytes
    }

    /// <summary>
    /// The check and set of transferThreadRunning happen under the same lock the thread takes when
    /// it clears the flag, so at most one transfer thread runs; it is a background thread and does
    /// not keep the process alive.
    /// </summary>
    private void DataTransferManager()
    {
      lock (dataListToSend)
      {
        if (transferThreadRunning)
          return;
        transferThreadRunning = true;
      }
      System.Threading.Thread _thread = new Thread(TransferDataToDatabase);
      _thread.IsBackground = true;
      _thread.Start();
    }

    /// <summary>
    /// Loops every 100 ms: tops up the batch to 100 records, inserts it, keeps the unsaved rest for
    /// the next pass, saves up to 100 buffered events while recording or paused, and exits only
    /// after workFinished with both record buffers empty.
    /// </summary>
    private void TransferDataToDatabase()
    {
      string lastMessage = "";
      while (true)
      {
        string message = "";
        if (workstate == WorkStates.runningJob || workstate == WorkStates.pauzed || dataList.Count > 0 || dataListToSend.Count > 0)
        {
          // Records are moved from the front of dataList in order, so timestamps stay in sequence
          // across batches.
          if (dataListToSend.Count < 100)
          {
            lock (dataList)
            {
              if (dataList.Count > 0)
              {
                int movedCount = 0;
                foreach (DB.RecordBufferType record in dataList)
                {
                  dataListToSend.Add(record);
                  movedCount++;
                  if (dataListToSend.Count >= 100)
                    break;
                }
                if (movedCount > 0)
                  dataList.RemoveRange(0, movedCount);
              }
            }
          }
          if (dataListToSend.Count > 0)
          {
            DB dB = new DB(mainData);
            int recordsSaved = 0;
            double dataSize = 0;
            if (dB.InsertIntoDataTable(dataListToSend, ref recordsSaved, ref dataSize))
            {
              message = "InsertIntoDataTable. Records in buffer: " + dataList.Count.ToString() + " / " + dataListToSend.Count.ToString() + ". Records saved: " + recordsSaved.ToString();
              serverError = false;
            }
            else
            {
              serverError = true;
              message = "InsertIntoDataTable Error. Records in buffer: " + dataList.Count.ToString() + " / " + dataListToSend.Count.ToString() + ". Records saved: " + recordsSaved.ToString();
              MyLog.Write(mainData, message);
            }
            totalDataReceived += dataSize;
            // Only the records reported as saved leave the batch. Example: 60 of 100 saved removes
            // the first 60, the other 40 are retried next pass together with up to 60 new ones.
            if (recordsSaved > 0)
            {
              if (recordsSaved == dataListToSend.Count)
                dataListToSend.Clear();
              else
                dataListToSend.RemoveRange(0, recordsSaved);
            }
            // The same message is not sent twice in a row, which keeps repeated identical errors
            // from flooding DMS.
            if (!string.IsNullOrWhiteSpace(message) && message != lastMessage)
            {
              NamedPipe_SendToDMS(Constants.NP_DEBUG_MESSAGE + " " + message);
              lastMessage = message;
            }
          }
        }
        if (workstate == WorkStates.runningJob || workstate == WorkStates.pauzed)
        {
          lock (eventsAndDiagMessagges)
          {
            if (savedEventId < eventsAndDiagMessagges.Count)
            {
              EventLogger eventLogger = new EventLogger(jobIdentifier, mainData, Environment.MachineName);
              int processedCount = 0;
              while (savedEventId < eventsAndDiagMessagges.Count)
              {
                bool skipEvent = false;
                // Events older than the job start are stamped with the job start; if such an event
                // came from a unit in unitList that is not selected, it is removed instead of
                // saved.
                if (eventsAndDiagMessagges[savedEventId].Datetime < jobStartDateTime)
                {
                  eventsAndDiagMessagges[savedEventId].Datetime = jobStartDateTime;
                  string uid = eventsAndDiagMessagges[savedEventId].SenderUID;
                  int unitIndex = unitList.FindIndex(x => x.uid == uid);
                  if (unitIndex != -1)
                  {
                    if (!unitList[unitIndex].isSelected)
                      skipEvent = true;
                  }
                }
                if (!skipEvent)
                {
                  // A failed save stops the round without advancing savedEventId, so the same
                  // event is retried on the next pass.
                  if (!eventLogger.SaveEvent(eventsAndDiagMessagges[savedEventId], false, null))
                    break;
                  savedEventId++;
                }
                else
                  eventsAndDiagMessagges.RemoveAt(savedEventId);
                processedCount++;
                if (processedCount >= 100)
                  break;
              }
            }
          }
        }
        // The exit check and the clearing of the flag share the lock with DataTransferManager, so
        // a new job started right then either sees the flag still set or starts a fresh thread.
        lock (dataListToSend)
        {
          if (workstate == WorkStates.workFinished && dataList.Count == 0 && dataListToSend.Count == 0)
          {
            transferThreadRunning = false;
            return;
          }
        }
        Thread.Sleep(100);
      }
    }

    private void dataPort_dataReceived(DataReaderPort port, double[] data)
    { 
      NamedPipe_SendToDMS(Constants.NP_DATARECEIVED + port.unit.id);
    }

    private void dataPort_dataRepeated(DataReaderPort port, double[] data)
    {

    }

    /// <summary>
    /// Callers hold lock(dataList). A round is written only if every selected unit has data
    /// available, or when saveZeros forces a round of zeros; each selected unit adds one insert
    /// record with the shared timestamp, its sysID and its size.
    /// </summary>
    private void AddDataToDataList(DateTime datetime, bool saveZeros = false)
    {
      lastRecordTimeStamp = currentRecordTimeStamp;
      currentRecordTimeStamp = datetime;
      var dB = new DB(mainData);
      bool allSelectedUnitsHaveData = true;
      foreach (cm.ucUnitField uui in lvReaders.Items)
      {
        if (uui.unit.isSelected)
        {
          if (!uui.CheckIfDataAvailable())
          {
            allSelectedUnitsHaveData = false;
          }
        }
      }
      if (allSelectedUnitsHaveData || saveZeros)
      { 
        // The limit leaves room for one record per listed field. Example: with 3 fields records
        // are added while the count is below 999,997.
        if (dataList.Count < (MAX_QUERIES_COUNT - lvReaders.Items.Count))
        {
          foreach (cm.ucUnitField uui in lvReaders.Items)
          {
            if (uui.unit.isSelected)
            {                  
              bool recieved;
              string sysID = "";
              uui.GetData(out double[] data, out sysID, out recieved);
              if (saveZeros)
              {
                for(int i=0;i<data.Length;i++)
                  data[i] = 0;
              }
              string dataString = DB.PrepareDataString(datetime, data);
              string tableName = DB.GetDataTableName(jobIdentifier, uui.dataPort.unit.id);
              string query = dB.PrepareInsertQuery(tableName, sysID, dataString);
              dataList.Add(new DB.RecordBufferType { record = query, size = GetRecordSize(data.Length), dateTime = datetime, tableName = tableName });
            }
          }
        }
        else
        {
              if (myLog != null)
                myLog.Save("AddDataToDataList: Overlflow!");
        }
      }
      else
      {
        if (myLog != null)
          myLog.Save("AddDataToDataList: Data not available!");
      }
    }

    /// <summary>
    /// For each selected Modbus unit, every output channel is fed by the other selected unit whose
    /// ID matches the channel's OutputSrcUnit, using that unit's full channel list; a unit never
    /// feeds its own outputs.
    /// </summary>
    private void SetOutputs()
    {
      this.Dispatcher.Invoke(() =>
      {
        foreach (cm.ucUnitField uui in lvReaders.Items)
        {
          if (uui.unit.isSelected)
          {
            if (uui.dataPort.IsModbusProtocol)
            {
              foreach (ChannelListType channel in uui.dataPort.dataReaderChannelList.channelListOutputs)
              {
                foreach (cm.ucUnitField uui2 in lvReaders.Items)
                {
                  if (uui2.unit.isSelected)
                  {
                    if (!(uui == uui2))
                    {
                      if (channel.OutputSrcUnit == uui2.dataPort.unit.id)
                      {
                        DataReaderPort.SetOutput(channel, uui2.dataPort.dataReaderChannelList.channelListAll);
                      }
                    }
                  }
                }
              }
            }
          }
        }
      });
    }

    #endregion
    #endregion

    #region JOB NAME
    /// <summary>
    /// A blank name from the dialog changes nothing; the new name is applied locally only if
    /// DB.UpdateJobListTable accepts it, and is then sent as identifier followed by name, the
    /// format NamedPipe_PipeMessage parses. Exceptions are swallowed.
    /// </summary>
    private void btnChangeJobName_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        var jn = new dmslib.JobName(jobName);
        jn.Owner = this;
        var newJobName = jn.ShowWindow();
        if (!string.IsNullOrWhiteSpace(newJobName))
        {
          DB dB = new DB(mainData);
          if (dB.UpdateJobListTable(jobIdentifier, newJobName))
          {
            jobName = newJobName;
            tbJobName.Text = newJobName.ToString();
            this.Title = dictionary.Translate("WindowTitleCM") + " " + newJobName;
            NamedPipe_SendToDMS(Constants.NP_IDANDJOBNAME + jobIdentifier + jobName);
          }
        }
      }
      catch { }
    }
    #endregion

    /// <summary>
    /// Returns false with an empty string when jobStart and now have the same seconds field;
    /// otherwise formats the span as hh:mm:ss with a leading day count when above zero. Example: 1
    /// day 2 h 3 min 4 s gives "1:02:03:04".
    /// </summary>
    private bool GetElapsedTime(DateTime jobStart, out string elapsedTime)
    {
      if (jobStart.Second != dateTimeNow.Get.Second)
      {
        TimeSpan elapsedTimeSpan = dateTimeNow.Get - jobStart;
        elapsedTime = "";
        if (elapsedTimeSpan.Days > 0)
          elapsedTime = elapsedTimeSpan.Days.ToString() + ":";
        if (elapsedTimeSpan.Hours < 10)
          elapsedTime += "0";
        elapsedTime += elapsedTimeSpan.Hours.ToString() + ":";
        if (elapsedTimeSpan.Minutes < 10)
          elapsedTime += "0";
        elapsedTime += elapsedTimeSpan.Minutes.ToString() + ":";
        if (elapsedTimeSpan.Seconds < 10)
          elapsedTime += "0";
        elapsedTime += elapsedTimeSpan.Seconds.ToString();
        return true;
      }
      else
      {
        elapsedTime = "";
        return false;
      }
    }

    private TimeSpan GetElapsedTime(DateTime jobStart)
    {
      if (jobStart.Second < dateTimeNow.Get.Second)
        return dateTimeNow.Get - jobStart;
      return new TimeSpan(0);
    }

    /// <summary>
    /// The reset is queued with BeginInvoke, so it runs after the caller's current dispatcher work;
    /// only selected fields reset their values.
    /// </summary>
    private void ResetCounters()
    {
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        lblElapsedTime.Content = "00:00:00";
        totalDataReceived = 0;
        totalDataLost = 0;
        lblTotalDataReceived.Content = "0";
        rctTime.Width = 0;
        lblDBFreeSpace.Content = "-";
        lblDBFreeSpaceHours.Content = "-";
        foreach (cm.ucUnitField uui in lvReaders.Items)
        {
          if(uui.unit.isSelected)
            uui.ResetAll();
        }
      }));
    }
    /// <summary>
    /// Queues setting the named channel's total to 0 on the selected field with the given unit ID;
    /// the list checks run inside the queued action.
    /// </summary>
    private void ResetTotal(string unitId, string channelName)
    {
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        if (lvReaders == null)
          return;
        if (lvReaders.Items.Count == 0)
          return;
        foreach (cm.ucUnitField uui in lvReaders.Items)
        {
          if (uui.unit.isSelected)
          {
            if (uui.unit.id == unitId)
            {
              uui.SetTotal(channelName, 0);
            }
          }
        }
      }));
    }
    /// <summary>
    /// Queues a latch reset on the named channel of the selected field with the given unit ID.
    /// </summary>
    private void ResetLatch(string unitId, string channelName)
    {
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        if (lvReaders == null)
          return;
        if (lvReaders.Items.Count == 0)
          return;
        foreach (cm.ucUnitField uui in lvReaders.Items)
        {
          if (uui.unit.isSelected)
          {
            if (uui.unit.id == unitId)
            {
              uui.ResetLatch(channelName);
            }
          }
        }
      }));
    }

    /// <summary>
    /// Queues setting the named channel's total to newValue on the selected field with the given
    /// unit ID, the same call ResetTotal uses with 0.
    /// </summary>
    private void SetValue(string unitId, string channelName, double newValue)
    {
      this.Dispatcher.BeginInvoke(new Action(() =>
      {
        if (lvReaders == null)
          return;
        if (lvReaders.Items.Count == 0)
          return;
        foreach (cm.ucUnitField uui in lvReaders.Items)
        {
          if (uui.unit.isSelected)
          {
            if (uui.unit.id == unitId)
            {
              uui.SetTotal(channelName, newValue);
            }
          }
        }
      }));
    }

    /// <summary>
    /// Defaults to the current date-time string; a non-blank defaultJobNamePrefix from the settings
    /// file replaces it, followed by the date-time unless hideDateTimeInJobName is set. Example:
    /// prefix "Line1-" gives "Line1-" plus the time. Read errors fall back to the date-time.
    /// </summary>
    private string GetDefaultJobName()
    {
      string result = dateTimeNow.Get.ToString();
      try
      {
        string tempCPConfigPath = Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmsSettingsFileName);
        if (File.Exists(tempCPConfigPath))
        {
          LDData settings = Serialization.DeserializeObject<LDData>(tempCPConfigPath);
          if (settings != null)
          {
            if (!string.IsNullOrWhiteSpace(settings.defaultJobNamePrefix))
            {
              result = settings.defaultJobNamePrefix;
              if (!settings.hideDateTimeInJobName)
                result += dateTimeNow.Get.ToString();
            }
            return result;
          }
        }
      }
      catch
      {
        return result;
      }
      return result;
    }

    /// <summary>
    /// Returns WorkMode from the settings file, or 0 when the file is missing, empty or unreadable.
    /// </summary>
    private int GetJobType()
    {
      try
      {
        string file = Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmsSettingsFileName);
        if (File.Exists(file))
        {
          LDData settings = Serialization.DeserializeObject<LDData>(file);
          if (settings != null)
          {
            return settings.WorkMode;
          }
        }
      }
      catch
      {
        return 0;
      }
      return 0;
    }

    /// <summary>
    /// Returns WaitingForMACTimeout in seconds from the settings file, or 0 when it cannot be read,
    /// which makes NewJob skip the wait.
    /// </summary>
    private int GetWaitingForMACTimeout()
    {
      try
      {
        string tempCPConfigPath = Path.Combine(mainData.mainDirectoryPath, Globals.configFolder, Globals.dmsSettingsFileName);
        if (File.Exists(tempCPConfigPath))
        {
          LDData settings = Serialization.DeserializeObject<LDData>(tempCPConfigPath);
          if (settings != null)
          {
            return settings.WaitingForMACTimeout;
          }
        }
      }
      catch
      {
        return 0;
      }
      return 0;
    }

    #region CLOUD SERVER
    /// <summary>
    /// Unchecking during recording or pause asks first, and declining re-checks the box; the cloud
    /// loop picks up the flag on its next one-second iteration.
    /// </summary>
    private void CbExportToCloud_Click(object sender, RoutedEventArgs e)
    {
      if ((bool)CbExportToCloud.IsChecked)
      {
        exportToCloud = true;
      }
      else
      {
        if (workstate == WorkStates.runningJob || workstate == WorkStates.pauzed)
        {
          if (MyMessageBox.ShowWindow(this, dictionary.Translate("DoYouWantToCancelExporting?"), dictionary.Translate("Warning!")))
            exportToCloud = false;
          else
            CbExportToCloud.IsChecked = true;
        }
        else
          exportToCloud = false;
      }
    }

    /// <summary>
    /// Endless one-second loop: internet is checked on every eleventh iteration, a regained
    /// connection clears errors and forces a query, and queries also run when the second is a
    /// multiple of 4 or a new job identifier appears. Without an active export it starts one for a
    /// running job; with one it polls the state and forgets the job when no longer exporting.
    /// Turning export off cancels the active one.
    /// </summary>
    private void ExportDataToCloud(string baseAddress2)
    {
      // connect to DMS cloud service 
      CloudService.CloudExport ce = new CloudService.CloudExport(new DmsCloudServiceClient.DmsCloudServiceApiClient(baseAddress2));
      bool jobActive = false;
      string actualJobId = "";
      int pingCount = 0;
      bool reconnecingTrigger = false;
      bool connectionError = true;
      var exportToCloudPrevious = exportToCloud;
      int timeoutForget1 = 50000;
      myLog.Save($"Get export info timeout = {timeoutForget1}");
      while (true)
      {
        if (exportToCloud != exportToCloudPrevious)
        {
          Debug.WriteLine($"Export to cloud enabled '{exportToCloud}'");
          myLog.Save($"Export to cloud enabled '{exportToCloud}'");
          exportToCloudPrevious = exportToCloud;
        }
        if (exportToCloud)
        {
          reconnecingTrigger = false;
          // pingCount is set to 10 after each check and counts down one per iteration, so checks
          // are about 11 seconds apart; ShowErrorNoInternet restores the window and logs only on
          // the iteration right after a check.
          if (pingCount == 0)
          {
            var previousInternetConnection = internetConnection;
            internetConnection = CloudService.InternetConnection.IsAvaillable();
            pingCount = 10;
            if (internetConnection)
              reconnecingTrigger = (!previousInternetConnection);
            if (reconnecingTrigger)
              ClearError();
            Debug.WriteLine($"Check internet connection: before: {internetConnection} now: {reconnecingTrigger}");
          }
          else
          {
            pingCount--;
          }
          if (internetConnection)
          {
            var newJobStarted = (((actualJobId != jobIdentifier) && !string.IsNullOrWhiteSpace(jobIdentifier)));
            // Second & 3 is 0 for seconds divisible by 4: second 12 triggers a query, second 13
            // does not.
            if (((DateTime.Now.Second & 3) == 0) || newJobStarted || reconnecingTrigger)
            {
              Debug.WriteLine($"time trigger = {((DateTime.Now.Second & 3) == 0)}, new job = {newJobStarted}, internet = {reconnecingTrigger}");
              if ((string.IsNullOrWhiteSpace(actualJobId) || newJobStarted))
              {
                Debug.WriteLine($"wait for job start and start export");
                if (workstate == WorkStates.runningJob)
                {
                  Debug.WriteLine("Start exporting job '" + jobIdentifier + "'");
                  myLog.Save("Start exporting job '" + jobIdentifier + "'");
                  // .Result blocks this loop's thread until the service call completes.
                  var res = ce.StartExportAsync(
                      jobIdentifier).Result;
                  ShowResponse(res);
                  if (res.ExportState == CloudService.Enums.ExportStates.Exporting)
                    actualJobId = jobIdentifier;
                }
              }
              else
              {
                var res = ce.GetExportState(actualJobId, jobStartDateTime, lastRecordTimeStamp, currentRecordTimeStamp, dateTimeNow.Get, 30).Result;
                ShowResponse(res);
                if (res.ExportState != CloudService.Enums.ExportStates.Exporting)
                  actualJobId = "";
              }
            }
          }
          else
          {
            ShowErrorNoInternet(pingCount, pingCount == 10);
          }
        }
        else
        {
          if (!string.IsNullOrWhiteSpace(actualJobId))
          {
            Debug.WriteLine($"Exporting job cancelled by user");
            myLog.Save($"Exporting job cancelled by user");
            ce.Cancel(actualJobId);
            actualJobId = "";
            ShowErrorCancelledByUser();
          }
        }
        System.Threading.Tasks.Task.Delay(new TimeSpan(0, 0, 0, 1)).Wait();
      }
    }

    /// <summary>
    /// Runs on the dispatcher and rebuilds the cloud panel: Exporting stores and shows the OJP and
    /// its link, Finished shows completion, any other state clears both and restores a minimized
    /// window; errors then override the status in red, otherwise warnings in orange, and each one
    /// is logged.
    /// </summary>
    private void ShowResponse(CloudService.Messages.Responses.ShortResponse response)
    {
      this.Dispatcher.Invoke(() =>
      {
        Debug.WriteLine($"Export state: {response.ExportState}");
        LvCloudErrors.Items.Clear();
        if (response.ExportState == CloudService.Enums.ExportStates.Exporting)
        {
          OJP = response.OneJobPassword;
          OJPLink = response.OneJobPasswordLink;
          TbOJP.Text = OJP;
          LblCloudStatus.Content = dictionary.Translate("exporting");
          LblCloudStatus.Foreground = Brushes.Black;
          LvCloudErrors.Foreground = Brushes.Black;
        }
        else if (response.ExportState == CloudService.Enums.ExportStates.Finished)
        {
          LblCloudStatus.Content = dictionary.Translate("exportCompleted");
          LblCloudStatus.Foreground = Brushes.Black;
        }
        else
        {
          OJP = "";
          OJPLink = "";
          if (this.WindowState == WindowState.Minimized)
            ActivateWindow();
        }
        if (response.Errors.Count > 0)
        {
          LblCloudStatus.Content = dictionary.Translate("error");
          LblCloudStatus.Foreground = Brushes.Red;
          LvCloudErrors.Foreground = Brushes.Red;
          foreach (var err in response.Errors)
          {
            LvCloudErrors.Items.Add(err);
            Debug.WriteLine($"Cloud export error: {err}");
            myLog.Save($"Cloud export error: {err}");
          }
        }
        else if (response.Warnings.Count > 0)
        {
          LblCloudStatus.Content = dictionary.Translate("warning");
          LblCloudStatus.Foreground = Brushes.Orange;
          LvCloudErrors.Foreground = Brushes.Orange;
          foreach (var err in response.Warnings)
          {
            LvCloudErrors.Items.Add(err);
            Debug.WriteLine($"Cloud export warning: {err}");
            myLog.Save($"Cloud export warning: {err}");
          }
        }
        TbOJP.Text = OJP;
      });
    }

    private void ShowDbSpace(DmsCloudServiceClient.Messages.Responses.DatabaseInfoResponse dbInfo, bool activateWindow)
    {
    }

    /// <summary>
    /// Shows the countdown until the next connection check; the window is restored and the loss
    /// logged only when activateWindow is true.
    /// </summary>
    private void ShowErrorNoInternet(int cnt, bool activateWindow)
    {
      this.Dispatcher.Invoke(() =>
      {
        LvCloudErrors.Items.Clear();
        LblCloudStatus.Content = dictionary.Translate("noInternetAccess") + $" ({cnt})";
        LblCloudStatus.Foreground = Brushes.Red;
        if (WindowState == WindowState.Minimized & activateWindow)
        {
          ActivateWindow();
        }
        if (activateWindow)
        {
          myLog.Save($"No internet connection");
        }
      });
    }

    /// <summary>
    /// Empties the cloud error list and status after the connection returns.
    /// </summary>
    private void ClearError()
    {
      this.Dispatcher.Invoke(() =>
      {
        LvCloudErrors.Items.Clear();
        LblCloudStatus.Content = "";
        LblCloudStatus.Foreground = Brushes.Black;
      });
    }

    /// <summary>
    /// Shows the cancellation and clears the OJP and its link, so the copy buttons do nothing
    /// afterwards.
    /// </summary>
    private void ShowErrorCancelledByUser()
    {
      this.Dispatcher.Invoke(() =>
      {
        LvCloudErrors.Items.Clear();
        LblCloudStatus.Content = dictionary.Translate("exportCancelledByUser");
        LblCloudStatus.Foreground = Brushes.Black;
        OJP = "";
        OJPLink = "";
        TbOJP.Text = OJP;
      });
    }

    /// <summary>
    /// Copies the OJP to the clipboard and shows it; nothing happens while it is blank.
    /// </summary>
    private void BtnCopyOJP_Click(object sender, RoutedEventArgs e)
    {
      if (!string.IsNullOrWhiteSpace(OJP))
      {
        Clipboard.SetText(OJP);
        MessageBox.Show(OJP, dictionary.Translate("CopyToClipboard"));
      }
    }

    /// <summary>
    /// Copies the OJP link to the clipboard and shows it; nothing happens while it is blank.
    /// </summary>
    private void BtnCopyOJPLink_Click(object sender, RoutedEventArgs e)
    {
      if (!string.IsNullOrWhiteSpace(OJPLink))
      {
        Clipboard.SetText(OJPLink);
        MessageBox.Show(OJPLink, dictionary.Translate("CopyToClipboard"));
      }
    }




    private void BtnCloudSettings_Click(object sender, RoutedEventArgs e)
    {
      Process.Start(Constants.PUBLIC_CLOUD_BASE_ADDRESS + "/settings");
    }


    #endregion
  }

}
