/*
 * Builds the main window for a frame-timing benchmark of a game and connects its five pages to one
 * shared BenchmarkRunner. The constructor lays out a header, a left nav, a content area and a
 * status bar, then subscribes to runner and log events, each marshalled onto the UI thread through
 * BeginInvokeSafe. StartSession checks prerequisites, saves settings and asks for confirmation
 * before starting the runner. Session results then flow back through OnRunnerStatus,
 * OnRunCompleted and OnSessionFinished into the pages and the status bar. F9/F10 global hotkeys
 * and a gamepad chord are live only during a session or while the route recorder is armed, and the
 * recorder takes them over when armed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GalriTix.Core;
namespace GalriTix.UI
{public class MainForm:Form
{
    // ---- layout ------------------------------------------------------
    readonly Control _header;
    readonly Panel _nav;
    readonly Panel _content;
    readonly Panel _status;
    readonly Label _stTitle,_stDetail;
    readonly ProgressLine _stProgress;
    readonly FlatButton _stAbort,_stCloseGame;
    readonly Panel _stDot;
    /// <summary>
    /// Created lazily by ApplyOverlay and rebuilt there if it has been disposed; closed when the
    /// form closes.
    /// </summary>
    OverlayForm _overlay;

    public AppConfig Config{get;}
    public SystemInfo Sys{get;private set;}
    public BenchmarkRunner Runner{get;}=new BenchmarkRunner();

    // pages
    public BenchmarkPage Bench{get;}
    public BatchPage Batch{get;}
    public ResultsPage Results{get;}
    public ComparePage Compare{get;}
    public SetupPage Setup{get;}
    readonly List<NavButton> _navButtons=new List<NavButton>();
    readonly List<Control> _pages=new List<Control>();

    /// <summary>
    /// Read by the status dot's Paint handler, so SetStatus must invalidate the dot after changing
    /// it.
    /// </summary>
    Color _dotColor=Theme.Faint;
    /// <summary>
    /// Chord watcher; started and stopped only through EnableHotkeys, and it reports through
    /// OnChord.
    /// </summary>
    readonly GamepadWatcher _pad=new GamepadWatcher();

    public MainForm()
    {
        Config=AppConfig.Load();
        Branding.Config=Config;
        // The branding suffix is appended only when Branding.Name is non-empty.
        Text="ZALRELIA Bench "+AppInfo.Version+" — Phantom Blade Zero benchmark (unofficial)"+(Branding.Name.Length>0?"  ·  "+Branding.Name:"");
        BackColor=Theme.Bg;ForeColor=Theme.Text;Font=Theme.Body;
        StartPosition=FormStartPosition.CenterScreen;
        // window size comes out of the theme scale: 1400x900 at 100% now, and on a smaller
        // display the window takes what fits instead of running off the bottom
        AutoScaleMode=AutoScaleMode.None;
        // Example: a 1366x728 working area with S returning its argument gives Size 1366x728 and
        // MinimumSize 1100x680; 728 is below 800, so the window also starts maximized.
        var wa=Screen.PrimaryScreen.WorkingArea;
        Size=new Size(Math.Min(Theme.S(1400),wa.Width),Math.Min(Theme.S(900),wa.Height));
        MinimumSize=new Size(Math.Min(Theme.S(1100),wa.Width),Math.Min(Theme.S(680),wa.Height));
        if(wa.Width<Theme.S(1300)||wa.Height<Theme.S(800))WindowState=FormWindowState.Maximized;
        // A missing or unreadable icon is ignored and the default icon stays.
        try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
        DoubleBuffered=true;

        SuspendLayout();
        _header=new HeaderBar(this){Dock=DockStyle.Top,Height=Theme.S(64)};
        _status=new Panel{Dock=DockStyle.Bottom,Height=Theme.S(52),BackColor=Theme.Surface};
        _nav=new Panel{Dock=DockStyle.Left,Width=Theme.S(196),BackColor=Theme.Bg,Padding=new Padding(0,Theme.S(10),0,0)};
        _content=new Panel{Dock=DockStyle.Fill,BackColor=Theme.Bg};

        // Pages are created before AddPage, and AddPage order fixes their indices: Benchmark 0,
        // Batch 1, Results 2, Compare 3, Setup 4. ShowPage(2), (3) and (4) elsewhere depend on
        // this order.
        Bench=new BenchmarkPage(this);Batch=new BatchPage(this);Results=new ResultsPage(this);Compare=new ComparePage(this);Setup=new SetupPage(this);

        AddPage("Benchmark","\uE768",Bench);
        AddPage("Batch","\uE8FD",Batch);
        AddPage("Results","\uE9D2",Results);
        AddPage("Compare","\uE8EF",Compare);
        AddPage("Setup","\uE713",Setup);

        // nav footer
        var ver=Ui.Lbl("v"+AppInfo.Version+"  ·  unofficial tool\nnot affiliated with S-GAME",Theme.Small,Theme.Faint);
        ver.Dock=DockStyle.Bottom;ver.Height=Theme.S(44);ver.Padding=new Padding(Theme.S(18),0,0,0);
        _nav.Controls.Add(ver);

        // status bar
        _stDot=new Panel{Size=new Size(Theme.S(10),Theme.S(10)),BackColor=Color.Transparent};
        // Circle drawn one pixel inside the panel so the antialiased edge isn't clipped.
        _stDot.Paint+=(s,e)=>{Theme.Smooth(e.Graphics);using(var b=new SolidBrush(_dotColor))e.Graphics.FillEllipse(b,0,0,_stDot.Width-1,_stDot.Height-1);};
        _stTitle=Ui.Lbl("Ready",Theme.BodyBold);
        _stTitle.AutoEllipsis=true;
        _stDetail=Ui.Lbl("Pick settings and press Start.",Theme.Small,Theme.Muted);
        _stDetail.AutoEllipsis=true;
        _stProgress=new ProgressLine{BackColor=Theme.Surface};
        // Abort stays disabled until StartSession enables it, and OnSessionFinished disables it
        // again.
        _stAbort=Ui.Btn("Abort (F10)",(_,__)=>Runner.Abort(),width:120);_stAbort.Danger=true;_stAbort.Enabled=false;
        _stCloseGame=Ui.Btn("Close game",(_,__)=>CloseGameAsync(),width:110);
        _status.Controls.AddRange(new Control[]{_stDot,_stTitle,_stDetail,_stAbort,_stCloseGame,_stProgress});
        _status.Resize+=(s,e)=>LayoutStatus();
        _status.Paint+=(s,e)=>{using(var p=new Pen(Theme.Border))e.Graphics.DrawLine(p,0,0,_status.Width,0);};

        // WinForms docks from the back of the z-order. The Fill panel is added first, so it is
        // docked last and gets only the space left by the header, the status bar and the nav.
        Controls.Add(_content);Controls.Add(_nav);Controls.Add(_status);Controls.Add(_header);
        ResumeLayout(true);

        // runner events
        Runner.Status+=st=>BeginInvokeSafe(()=>OnRunnerStatus(st));
        Runner.RunCompleted+=r=>BeginInvokeSafe(()=>OnRunCompleted(r));
        Runner.SessionFinished+=(l,s)=>BeginInvokeSafe(()=>OnSessionFinished(l,s));
        Runner.Overlay+=st=>BeginInvokeSafe(()=>ApplyOverlay(st));
        Log.Line+=l=>BeginInvokeSafe(()=>Bench.AppendLog(l));

        // The pad invokes OnChord, which checks _hotkeys, so events while hotkeys are off are
        // ignored.
        _pad.Handler=OnChord;

        // Shows the Benchmark page before the form is shown; the rest of startup waits for Load.
        ShowPage(0);
        Load+=(s,e)=>Startup();
        FormClosing+=OnClosingForm;
    }

    /// <summary>
    /// Posts the action to the UI thread, and drops it when the handle doesn't exist yet or the
    /// form is disposed. An exception from a race with disposal is swallowed.
    /// </summary>
    void BeginInvokeSafe(Action a){try{if(IsHandleCreated&&!IsDisposed)BeginInvoke(a);}catch{}}

    void AddPage(string name,string glyph,Control page)
    {
        // The index is taken before the page is added, so it equals this page's position in _pages
        // and _navButtons, and the click lambda captures that fixed value.
        int idx=_pages.Count;
        var b=new NavButton(name,glyph){Dock=DockStyle.Top};
        b.Click+=(s,e)=>ShowPage(idx);
        _navButtons.Add(b);
        // BringToFront makes each new top-docked button dock after the earlier ones, so it stacks
        // below them and the nav order matches the page index.
        _nav.Controls.Add(b);b.BringToFront();
        page.Dock=DockStyle.Fill;page.Visible=false;
        _pages.Add(page);
        _content.Controls.Add(page);
    }
    public void ShowPage(int idx)
    {
        // Exactly one page is visible and one button selected. An index outside 0..4 throws on
        // _pages[idx] further down.
        for(int i=0;i<_pages.Count;i++){_pages[i].Visible=i==idx;_navButtons[i].Selected=i==idx;}
        // Some pages refresh their data each time they are shown: Results loads lazily, Compare
        // reloads, and Batch gets its shown hook.
        if(_pages[idx]==Results)Results.EnsureLoaded();
        if(_pages[idx]==Compare)Compare.Reload();
        if(_pages[idx]==Batch)Batch.OnShown();
    }
    /// <summary>
    /// Index 2 is Results, per the AddPage order.
    /// </summary>
    public void ShowResults(RunResult r){ShowPage(2);Results.Select(r);}

    void LayoutStatus()
    {
        // Lays buttons out from the right and text from the left. Example with S returning its
        // argument, a bar 1204 wide, Close game 110 and Abort 120: Close game x=1078, Abort x=950,
        // text starts at 36, avail=898, title width=min(380,449)=380, detail at x=428 with width
        // 506.
        int H=_status.Height,pad=Theme.S(16);
        _stProgress.SetBounds(0,0,_status.Width,Theme.S(3));
        _stCloseGame.SetBounds(_status.Width-pad-_stCloseGame.Width,(H-Theme.S(32))/2+Theme.S(1),_stCloseGame.Width,Theme.S(32));
        _stAbort.SetBounds(_stCloseGame.Left-Theme.S(8)-_stAbort.Width,_stCloseGame.Top,_stAbort.Width,Theme.S(32));
        _stDot.SetBounds(pad,(H-Theme.S(10))/2,Theme.S(10),Theme.S(10));
        int tx=pad+Theme.S(20),avail=_stAbort.Left-tx-Theme.S(16);
        int titleW=Math.Min(Theme.S(380),avail/2);
        _stTitle.SetBounds(tx,(H-Theme.S(20))/2,titleW,Theme.S(20));
        _stDetail.SetBounds(tx+titleW+Theme.S(12),(H-Theme.S(18))/2+Theme.S(1),avail-titleW-Theme.S(12),Theme.S(18));
    }

    /// <summary>
    /// Runs on Load, once the handle exists, because BeginInvoke and the hotkey calls need it.
    /// </summary>
    void Startup()
    {
        // detect in the background
        RefreshSystemInfo();
        Microsoft.Win32.SystemEvents.DisplaySettingsChanged+=OnDisplayChanged;
        Microsoft.Win32.SystemEvents.PowerModeChanged+=OnPowerChanged;
        // Writes defaults only when no config file exists yet.
        if(!File.Exists(AppPaths.ConfigFile))Config.Save(); // seed first-run defaults
        Bench.LoadFromConfig();Setup.LoadFromConfig();
        _header.Invalidate();
        // Queued, so the restore prompt appears after Load has returned rather than inside it.
        BeginInvoke(new Action(CheckPendingRestore));
        // The admin warning takes precedence; the game-path warning shows only when running as
        // administrator.
        if(!IsAdmin())
            SetStatus(Theme.Warn,"Not running as administrator","PresentMon needs admin rights to read frame timings. Right-click GalriTix.exe → Run as administrator.");
        else if(!GameReady)
            SetStatus(Theme.Warn,"Game not found","Set the game path in Setup.");
    }

    public void RefreshSystemInfo()
    {
        // Collection runs on the thread pool. If it fails, a minimal SystemInfo with just the
        // machine name is used, so Sys still becomes non-null.
        System.Threading.Tasks.Task.Run(()=>{
            SystemInfo si;
            try{si=SystemInfo.Collect();}
            catch(Exception ex){Log.Warn("System info: "+ex.Message);si=new SystemInfo{Machine=Environment.MachineName};}
            // the user's own label for this machine — set in Setup
            if(!string.IsNullOrWhiteSpace(Config.DeviceName))si.Model=Config.DeviceName.Trim();
            // Sys is assigned on the UI thread, which keeps it consistent with the header paint
            // and the page that read it.
            BeginInvokeSafe(()=>{Sys=si;Bench.ShowSystem(si);_header.Invalidate();});
        });
    }
    void OnDisplayChanged(object sender,EventArgs e)
    {
        BeginInvokeSafe(()=>{
            // Display and power changes before the first detection has finished are ignored; the
            // pending detection will pick them up.
            if(Sys==null)return;
            string was=Sys.Display;
            Sys.Display=SystemInfo.DisplayText();
            Bench.ShowSystem(Sys);
            // the status-bar line and the window-size box follow the desktop too
            Bench.RefreshDesktopResolution();
            // Logged only when the display text actually differs.
            if(was!=Sys.Display)Log.Info("Display changed: "+was+" → "+Sys.Display);
        });
    }
    /// <summary>Battery saver and high-performance live-update too — both change what the GPU clocks do,
    /// so a result taken with them on must be visibly flagged rather than looking like normal "Windows default"</summary>
    void OnPowerChanged(object sender,Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        BeginInvokeSafe(()=>{
            if(Sys==null)return;
            // Updates the existing Sys in place rather than collecting everything again.
            SystemInfo.RefreshPower(Sys);
            Bench.ShowSystem(Sys);
        });
    }

    /// <summary>
    /// With Steam launch only the settings file must exist; other launch methods also need the game
    /// executable.
    /// </summary>
    public bool GameReady=>File.Exists(Config.SettingsIni)&&(Config.Launch==LaunchMethod.Steam||File.Exists(Config.GameExe));
    public bool PresentMonReady=>File.Exists(Config.PresentMonPath);
    /// <summary>
    /// Any failure reading the identity is treated as not being an administrator.
    /// </summary>
    public static bool IsAdmin()
    {
        try{var id=System.Security.Principal.WindowsIdentity.GetCurrent();
            return new System.Security.Principal.WindowsPrincipal(id).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);}
        catch{return false;}
    }

    /// <summary>
    /// The only place the status dot, title and detail are changed together.
    /// </summary>
    public void SetStatus(Color dot,string title,string detail)
    {
        _dotColor=dot;_stDot.Invalidate();
        _stTitle.Text=title;_stDetail.Text=detail;
    }
    public void RefreshHeader(){_header.Invalidate();}

    // ---- session control ---------------------------------------------
    public void StartSession(List<BenchJob> jobs)
    {
        // Guard order: a pending restore, a running session, an armed recorder, an empty job list,
        // then missing files. The first three show a message, the empty list returns silently.
        if(Runner.WaitingToRestore)
        {
            MessageBox.Show(this,"The last session is waiting for the game to exit so it can restore your settings. Quit the game first.","ZALRELIA Bench");return;
        }
        if(Runner.Busy){MessageBox.Show(this,"A benchmark is already running.","ZALRELIA Bench");return;}
        if(RecordingArmed){MessageBox.Show(this,"The route recorder is armed. Finish or cancel the recording (F9 / F10) first.","ZALRELIA Bench");return;}
        if(jobs.Count==0)return;
        if(!PresentMonReady)
        {
            MessageBox.Show(this,"PresentMon.exe is missing. Put it in the tools folder or set its path in Setup.","ZALRELIA Bench");
            ShowPage(4);return; // setup
        }
        if(!File.Exists(Config.SettingsIni))
        {
            MessageBox.Show(this,"The game's settings file was not found:\n"+Config.SettingsIni+
                "\n\nLaunch the game once, quit, then try again.","ZALRELIA Bench");
            ShowPage(4);return;
        }
        // The boot script is validated only when at least one job uses the boot-sequence trigger.
        if(jobs.Any(j=>j.Options.Trigger==StartTrigger.BootSequence))
        {
            var errs=BootScript.Validate(Config.BootSequence);
            if(errs.Count>0)
            {
                MessageBox.Show(this,"Boot sequence has errors:\n"+string.Join("\n",errs),"ZALRELIA Bench");
                ShowPage(4);return;
            }
        }
        // Settings are saved before the menu check and the Steam prompt, so cancelling either one
        // still keeps what was entered.
        Setup.SaveToConfig();Bench.SaveToConfig();Config.Save();
        // A mismatch that the user declines stops the session before hotkeys or runner state are
        // touched.
        if(!ConfirmMenuMatches(jobs))
        {
            SetStatus(Theme.Faint,"Start cancelled","Set the same settings in the game's menu, apply, quit the game, then start again.");
            return;
        }
        // Launching through Steam while Steam isn't the active Steam session makes it prompt the user to
        // take the session over from whatever holds it (the Steam Deck doing a shader-cache download in the
        // background is the classic case). Say so before anything is changed, and let it be cancelled.
        if(Config.Launch==LaunchMethod.Steam&&Config.AskBeforeSteamLaunch)
        {
            // Checked before the launch so the message can say whether Steam itself will be
            // started.
            bool steamWasRunning=GameLocator.SteamRunning();
            string note=
                "ZALRELIA Bench is about to launch Phantom Blade Zero through Steam"+(jobs.Count>1?" ("+jobs.Count+" runs; the game restarts between configurations)":"")+".\n\n"+
                (steamWasRunning?"":"Steam isn't running, so it will start too.\n\n")+
                "If your Steam account is in use on another device (a handheld compiling shaders, for example), Steam will ask "+
                "to take the session over there. Make sure that's finished first.\n\nLaunch now?";
            // No is the default button, so pressing Enter cancels the launch.
            if(MessageBox.Show(this,note,"ZALRELIA Bench — launch through Steam?",MessageBoxButtons.YesNo,MessageBoxIcon.Question,MessageBoxDefaultButton.Button2)!=DialogResult.Yes)
            {
                SetStatus(Theme.Faint,"Launch cancelled","Nothing was changed.");
                return;
            }
        }
        // Hotkeys go live before the runner starts, so the first wait for F9 can be answered.
        EnableHotkeys(true);
        _stAbort.Enabled=true;
        Bench.SetRunning(true);Batch.SetRunning(true);
        _stProgress.Busy=true;
        Log.Info("Session started: "+jobs.Count+" run(s)");
        // Handing the jobs to the runner is the last step; the UI is already in its running state.
        Runner.StartSession(jobs,Config);
    }

    /// <summary>the game reads its menu settings itself; when they differ from what the runs ask for,
    /// let the user decide whether to start anyway</summary>
    bool ConfirmMenuMatches(List<BenchJob> jobs)
    {
        IniFile ini;bool fromBackup;
        try{
            // When a backup is pending for the same settings file (compared case-insensitively),
            // the live file may still hold benchmark values, so the backup is read instead.
            var p=Backups.ReadPending();
            // an unrestored backup holds the user's own settings
            fromBackup=p!=null&&File.Exists(p.IniBackup)&&string.Equals(p.SettingsIni,Config.SettingsIni,StringComparison.OrdinalIgnoreCase);
            ini=IniFile.Load(fromBackup?p.IniBackup:Config.SettingsIni);
        }catch(Exception ex){Log.Warn("Menu check skipped: "+ex.Message);return true;}
        var notes=new List<string>();
        string msg=MenuCheck.Message(jobs.Select(j=>j.Config),ini,notes,fromBackup);
        // MenuCheck returns null when the menu matches, and then no dialog is shown.
        if(msg==null)return true;
        foreach(var n in notes)Log.Warn("Menu check — "+n);
        bool go=MessageBox.Show(this,msg,"ZALRELIA Bench — the game's menu doesn't match",
            MessageBoxButtons.YesNo,MessageBoxIcon.Warning,MessageBoxDefaultButton.Button2)==DialogResult.Yes;
        Log.Info(go?"Menu check: started anyway.":"Menu check: start cancelled.");
        return go;
    }

    // ---- global hotkeys -----------------------------------------------
    const int WM_HOTKEY=0x0312,HK_START=0xB001,HK_ABORT=0xB002;
    /// <summary>
    /// Whether the F9/F10 hotkeys and the pad watcher are currently on; EnableHotkeys uses it to
    /// ignore repeated calls.
    /// </summary>
    bool _hotkeys;
    /// <summary>the arming beep has played and nothing has been released since</summary>
    volatile bool _chordArmed;
    /// <summary>the overlay has its own window, so the instruction it shows has to be rebuilt
    /// when the chord's own state changes — the runner is no longer publishing anything</summary>
    OverlayState _lastOverlay;
    /// <summary>
    /// Win32 global hotkey registration; while registered, presses reach WndProc as WM_HOTKEY with
    /// the id in WParam.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]static extern bool RegisterHotKey(IntPtr hWnd,int id,uint mod,uint vk);
    [System.Runtime.InteropServices.DllImport("user32.dll")]static extern bool UnregisterHotKey(IntPtr hWnd,int id);
    protected override void WndProc(ref Message m)
    {
        // Only the two ids registered by EnableHotkeys are acted on; any other hotkey message is
        // passed to the base class unchanged.
        if(m.Msg==WM_HOTKEY)
        {
            // For the recorder, the abort id cancels and any other id toggles between starting and
            // stopping a recording.
            int id=m.WParam.ToInt32();
            // while the recorder is armed, the hotkeys belong to it
            if(RecordingArmed)OnRecordHotkey(id==HK_ABORT);
            else if(id==HK_START)Runner.SignalStart();
            else if(id==HK_ABORT)Runner.Abort();
        }
        // The base handler always runs, including for hotkey messages.
        base.WndProc(ref m);
    }
    void EnableHotkeys(bool on)
    {
        // the controller chord only exists for the window where someone is waiting to start or abort
        if(on==_hotkeys)return;
        // A failed registration is only logged, and the chord is still tried, so one input method
        // can work without the other.
        if(on)
        {
            // 0x4000 is MOD_NOREPEAT, so holding the key doesn't send repeated hotkey messages.
            bool startOk=RegisterHotKey(Handle,HK_START,0x4000 /*MOD_NOREPEAT*/,(uint)Keys.F9);
            bool abortOk=RegisterHotKey(Handle,HK_ABORT,0x4000,(uint)Keys.F10);
            if(!startOk||!abortOk)Log.Warn("Could not register F9/F10 (another app may own them).");
            ushort mask=GamepadChords.MaskOf(Config.GamepadChord);
            // A mask of 0 means no chord is configured, so the pad watcher isn't started.
            if(mask!=0)
            {
                try{_pad.Start(mask);if(!_pad.Running)Log.Warn("Controller chord unavailable (XInput not found).");}
                catch(Exception ex){Log.Warn("Controller chord unavailable: "+ex.Message);}
            }
        }
        else
        {
            UnregisterHotKey(Handle,HK_START);UnregisterHotKey(Handle,HK_ABORT);
            // Clears the armed flag, so a later overlay refresh doesn't show the release-to-start
            // text.
            _pad.Stop();_chordArmed=false;
        }
        _hotkeys=on;
    }
    // ------------------------------------------------------------------

    void OnRunnerStatus(RunnerStatus st)
    {
        // the chord stays armed while the start beep plays — keep extending its window
        if(st.Phase==RunPhase.WaitingForHotkey&&_chordArmed){_pad.ExtendAbortWindow(2000);RefreshChordOverlay();}
        // Dot colour by phase: capturing is accent, waiting for the hotkey is gold, failed is bad,
        // done is good, anything else is blue.
        Color dot=st.Phase==RunPhase.Capturing?Theme.Accent:
            st.Phase==RunPhase.WaitingForHotkey?Theme.Gold:
            st.Phase==RunPhase.Failed?Theme.Bad:
            st.Phase==RunPhase.Done?Theme.Good:Theme.Blue;
        // Example: job 2 of 5 appends "  [2/5]"; a single-job session gets no suffix.
        string suffix=st.JobCount>1?"  ["+st.Job+"/"+st.JobCount+"]":"";
        SetStatus(dot,st.Title+suffix,st.Detail);
        // Progress shows a value only while capturing; -1 is passed in every other phase.
        _stProgress.Value=st.Phase==RunPhase.Capturing?st.Progress:-1;
        Bench.ShowStatus(st);
    }
    void OnRunCompleted(RunResult r)
    {
        // A failed run logs only the first line of its error and isn't added to Results.
        if(!string.IsNullOrEmpty(r.Error))Bench.AppendLog("✖ "+r.Error.Split(new[]{'\n'})[0]);
        else Results.Upsert(r);
    }
    void OnSessionFinished(List<RunResult> list,string summary)
    {
        // Hides the overlay first, which also stores the hidden state as the last overlay.
        ApplyOverlay(new OverlayState{Mode=OverlayMode.Hidden});
        EnableHotkeys(false);
        _stAbort.Enabled=false;_stProgress.Busy=false;
        Bench.SetRunning(false);Batch.SetRunning(false);
        // Success means an empty Error; the colour, the title and the page shown next all depend
        // on this count.
        var ok=list.Where(r=>string.IsNullOrEmpty(r.Error)).ToList();
        SetStatus(ok.Count>0?Theme.Good:Theme.Bad,ok.Count>0?"Benchmark complete":"Benchmark ended",summary);
        Activate();
        // One success opens it in Results, several open Compare with all of them preselected, and
        // none leaves the current page as it is.
        if(ok.Count==1)ShowResults(ok[0]);
        else if(ok.Count>1)
        {
            Compare.Preselect(ok);
            ShowPage(3);
        }
    }

    void ApplyOverlay(OverlayState st)
    {
        try
        {
            // The runner's state is stored before any chord substitution, so RefreshChordOverlay
            // can re-apply it once the chord is no longer armed.
            _lastOverlay=st;
            // Hiding never creates an overlay window; it only updates one that already exists.
            if(st.Mode==OverlayMode.Hidden){if(_overlay!=null&&!_overlay.IsDisposed)_overlay.Apply(st,Config.OverlayCorner);return;}
            // While the chord is armed during the hotkey wait, the runner's status text is
            // replaced by the release or hold instruction, keeping its game window.
            if(_chordArmed&&st.Mode==OverlayMode.Status&&Runner.Phase==RunPhase.WaitingForHotkey)
                st=new OverlayState{Mode=OverlayMode.Status,Title="Let go to start",
                    Detail="Keep holding "+GamepadChords.Short(Config.GamepadChord)+" for 3 s to abort instead",
                    GameWindow=st.GameWindow};
            // Created on first use and recreated after disposal.
            if(_overlay==null||_overlay.IsDisposed)_overlay=new OverlayForm();
            _overlay.Apply(st,Config.OverlayCorner);
        }
        catch(Exception ex){Log.Warn("Overlay: "+ex.Message);}
    }

    void CheckPendingRestore()
    {
        var p=Backups.ReadPending();
        // No prompt while a session is running or when the backup file is gone.
        if(p==null||Runner.Busy||!File.Exists(p.IniBackup))return;
        if(MessageBox.Show(this,
            "The benchmark session from "+p.Created+" didn't get to put your own game settings back "+
            "(ZALRELIA Bench was closed or crashed).\n\nRestore your settings now?","ZALRELIA Bench — restore settings",
            MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)
        {
            // Declining leaves the pending record in place, which ConfirmMenuMatches then reads as
            // the user's own settings.
            SetStatus(Theme.Warn,"Settings not restored yet","The next session will treat that backup as your real settings.");
            return;
        }
        // Checked only after the user agrees, so the message can send them to Setup instead.
        if(GameLocator.IsRunning())
        {
            MessageBox.Show(this,"Quit Phantom Blade Zero first (it rewrites its settings on exit), then use "+
                "Setup → Restore last session backup.","ZALRELIA Bench");return;
        }
        try{
            // Restores to the path recorded with the backup, falling back to the current config
            // path when none was recorded.
            Backups.RestoreIni(p.IniBackup,string.IsNullOrEmpty(p.SettingsIni)?Config.SettingsIni:p.SettingsIni);
            // Saves are restored only when a save backup folder exists and a target folder was
            // recorded.
            if(!string.IsNullOrEmpty(p.SaveBackup)&&Directory.Exists(p.SaveBackup)&&!string.IsNullOrEmpty(p.SaveDir))
                Backups.RestoreSaves(p.SaveBackup,p.SaveDir);
            // The pending record is cleared only after every restore succeeded; on failure it
            // remains, so the prompt comes back on the next start.
            Backups.ClearPending();
            SetStatus(Theme.Good,"Your settings were restored",p.IniBackup);
        }catch(Exception ex){MessageBox.Show(this,"Restore failed: "+ex.Message,"ZALRELIA Bench");}
    }

    void CloseGameAsync()
    {
        // The process is looked up on the UI thread, and only the graceful close runs on the
        // thread pool so the window stays responsive.
        var p=GameLocator.FindGameProcess();
        if(p==null){SetStatus(Theme.Faint,"Game is not running","");return;}
        System.Threading.Tasks.Task.Run(()=>BenchmarkRunner.CloseGame(p,CloseMode.Graceful));
    }

    void OnClosingForm(object sender,FormClosingEventArgs e)
    {
        // The closing prompts stop at the first match: waiting to restore is checked before a
        // running session. Answering no cancels the close.
        if(Runner.WaitingToRestore)
        {
            if(MessageBox.Show(this,
                "ZALRELIA Bench is waiting for the game to exit so it can put your settings back.\n"+
                "If you close it now, it will offer to restore them next time you open it.\n\nClose anyway?",
                "ZALRELIA Bench",MessageBoxButtons.YesNo,MessageBoxIcon.Information)!=DialogResult.Yes){e.Cancel=true;return;}
        }
        else if(Runner.Busy)
        {
            if(MessageBox.Show(this,"A benchmark is running. Abort it and exit?\nYour game settings will be restored.",
                    "ZALRELIA Bench",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)
            {e.Cancel=true;return;}
            // After abort, the form waits up to 20000 ms, polling every 50 ms and pumping messages
            // so the window stays responsive and queued runner callbacks can run.
            Runner.Abort();
            // give it a few seconds to restore
            var sw=System.Diagnostics.Stopwatch.StartNew();
            while(Runner.Busy&&sw.ElapsedMilliseconds<20000){Application.DoEvents();System.Threading.Thread.Sleep(50);}
        }
        // Saving at close is best effort; any error is swallowed so closing still proceeds.
        try{Bench.SaveToConfig();Setup.SaveToConfig();Config.Save();}catch{}
        try{Microsoft.Win32.SystemEvents.DisplaySettingsChanged-=OnDisplayChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged-=OnPowerChanged;}catch{}
        // Hotkeys are unregistered while the handle still exists, and before the pad is disposed.
        EnableHotkeys(false);
        _pad.Dispose();
        // let the last spreadsheet write land before the process goes away (it runs in the background)
        SheetSummary.WaitIdle(5000);
        // The recorder exists only while armed, so this is null in most sessions.
        _recorder?.Dispose();
        try{_overlay?.Close();}catch{}
    }

    // ---- route recorder (armed by Setup; F9 / F10 record in the middle of a session) ----
    RouteRecorder _recorder;
    /// <summary>
    /// Non-null exactly while the recorder is armed; RecordingArmed is derived from it.
    /// </summary>
    string _recordName;

    public bool RecordingArmed=>_recordName!=null;
    public void ArmRecording(string name)
    {
        // Arming is refused while a session runs, because both rely on the same hotkeys.
        if(Runner.Busy){MessageBox.Show(this,"Finish the benchmark first.","ZALRELIA Bench");return;}
        // An existing recorder is reused; a failure to create one leaves the recorder unarmed.
        try{if(_recorder==null)_recorder=new RouteRecorder(new[]{Keys.F9,Keys.F10});}
        catch(Exception ex){MessageBox.Show(this,"Could not start the input recorder: "+ex.Message,"ZALRELIA Bench");return;}
        // The name is set before EnableHotkeys, so WndProc routes hotkeys to the recorder as soon
        // as they are registered.
        _recordName=name;
        EnableHotkeys(true);
        SetStatus(Theme.Gold,"Route recorder armed: "+name,
            "Switch to the game, stand at the start spot, press F9 to start recording and F9 again to stop. F10 cancels.");
        Log.Info("Route recorder armed for '"+name+"'");
    }
    void OnRecordHotkey(bool cancel)
    {
        // Cancel ends any recording in progress with an empty name, discards the recorder, turns
        // hotkeys off and tells Setup that nothing was recorded.
        if(cancel)
        {
            if(_recorder.Recording)_recorder.End("");
            _recorder.Dispose();_recorder=null;_recordName=null;
            EnableHotkeys(false);
            SetStatus(Theme.Faint,"Route recording cancelled","");
            Setup.OnRouteRecorded(null);
            return;
        }
        // The first non-cancel press begins recording; the second one ends and saves it.
        if(!_recorder.Recording)
        {
            _recorder.Begin();
            // The beep runs on the thread pool because Console.Beep blocks for its duration;
            // failures are ignored.
            if(Config.BeepCues)System.Threading.Tasks.Task.Run(()=>{try{Console.Beep(988,90);Console.Beep(1319,140);}catch{}});
            SetStatus(Theme.Accent,"Recording route: "+_recordName,
                "Play the route now. Press F9 to stop. Keep it 30–90 s and avoid combat for repeatable numbers.");
            return;
        }
        // The name is still needed here and for the file path, so _recordName is cleared only
        // afterwards.
        var route=_recorder.End(_recordName);
        _recorder.Dispose();_recorder=null;
        if(Config.BeepCues)System.Threading.Tasks.Task.Run(()=>{try{Console.Beep(1319,90);Console.Beep(988,220);}catch{}});
        // The file name comes from Fmt.SafeFile with limit 60 plus the .route extension, in the
        // Routes folder.
        string file=Path.Combine(AppPaths.Routes,Fmt.SafeFile(_recordName,60)+".route");
        route.Save(file);
        // Length is shown in seconds with one decimal; for example LengthMs 45230 gives "45.2 s".
        Log.Info(string.Format("Route saved: {0} ({1:0.0} s, {2} events)",file,route.LengthMs/1000.0,route.Events.Count));
        SetStatus(Theme.Good,"Route saved: "+_recordName,
            (route.LengthMs/1000.0).ToString("0.0",Fmt.Inv)+" s, "+route.Events.Count+" input events");
        // Disarming turns off hotkeys, because no session owns them here.
        _recordName=null;EnableHotkeys(false);
        Setup.OnRouteRecorded(file);
        Bench.RefreshRoutes(file);
    }

    /// <summary>the controller side of the chord</summary>
    void OnChord(ChordEvent ev)
    {
        // Called from the pad watcher; the UI-touching work is posted to the UI thread, while the
        // flag and beep are set here.
        if(!_hotkeys)return;
        string chord=GamepadChords.Short(Config.GamepadChord);
        // Armed means the chord was held long enough to beep; Start means it was released after
        // that; Abort means it was held for the full abort time.
        switch(ev)
        {
            case ChordEvent.Armed:
                // let go to start, keep holding to abort
                _chordArmed=true;
                if(Config.BeepCues)System.Threading.Tasks.Task.Run(()=>{try{Console.Beep(1047,70);}catch{}});
                // Re-applies the last overlay so the release-to-start text appears without waiting
                // for the runner.
                BeginInvokeSafe(new Action(RefreshChordOverlay));
                break;
            case ChordEvent.Start:
                // Cleared immediately, so the overlay built next shows the runner's own text
                // again.
                _chordArmed=false;
                BeginInvokeSafe(()=>{
                    // _hotkeys is checked again on the UI thread, since hotkeys may have been
                    // turned off between the chord event and this callback.
                    if(_hotkeys)
                    {
                        if(RecordingArmed){Log.Info("Controller: "+chord+" released after the beep (recorder)");OnRecordHotkey(false);}
                        else if(Runner.Phase==RunPhase.WaitingForHotkey){Log.Info("Controller: start ("+chord+")");Runner.SignalStart();}
                    }
                    RefreshChordOverlay();
                });
                break;
            case ChordEvent.Abort:
                // Aborting while the recorder is armed cancels the recording rather than the
                // runner.
                _chordArmed=false;
                if(Config.BeepCues)System.Threading.Tasks.Task.Run(()=>{try{Console.Beep(330,300);}catch{}});
                BeginInvokeSafe(()=>{
                    if(!_hotkeys)return;
                    Log.Info("Controller: abort ("+chord+" held 3 s)");
                    if(RecordingArmed){OnRecordHotkey(true);return;}
                    Runner.Abort();
                });
                break;
        }
    }

    /// <summary>the chord's own state (armed / cancelled) changes what the overlay should say,
    /// and the runner stopped publishing the moment the game was found — so re-apply what it last
    /// showed instead of waiting for it to notice the window coming back</summary>
    void RefreshChordOverlay(){if(_lastOverlay!=null)ApplyOverlay(_lastOverlay);}

    // ---- header ------------------------------------------------------
    class HeaderBar:Painted
    {
        /// <summary>
        /// Only read during paint, for readiness chips, the system line and the config.
        /// </summary>
        readonly MainForm _f;
        public HeaderBar(MainForm f){_f=f;BackColor=Theme.Bg;}
        protected override void OnPaint(PaintEventArgs e)
        {
            var g=e.Graphics;
            Theme.Smooth(g);
            // The whole header is repainted each time; nothing from earlier paints is kept.
            g.Clear(Theme.Bg);
            Branding.DrawInkWash(g,new Rectangle(0,0,Theme.S(470),Height),7,0.85f);
            // two blade strokes as the logo
            using(var b=new SolidBrush(Theme.Accent))
                g.FillPolygon(b,new[]{new PointF(Theme.S(22),Theme.S(46)),new PointF(Theme.S(40),Theme.S(14)),new PointF(Theme.S(46),Theme.S(14)),new PointF(Theme.S(28),Theme.S(50))});
            using(var b=new SolidBrush(Theme.Gold))
                g.FillPolygon(b,new[]{new PointF(Theme.S(34),Theme.S(50)),new PointF(Theme.S(50),Theme.S(22)),new PointF(Theme.S(53),Theme.S(22)),new PointF(Theme.S(37),Theme.S(50))});
            const string brand="ZALRELIA BENCH",tag="Phantom Blade Zero performance test  ·  unofficial";
            var flags=TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding;
            TextRenderer.DrawText(g,brand,Theme.Brand,new Point(Theme.S(62),Theme.S(10)),Theme.Text,flags);
            TextRenderer.DrawText(g,tag,Theme.Small,new Point(Theme.S(64),Theme.S(40)),Theme.Muted,flags);
            // The left edge for the badge and system line sits after the wider of the brand and
            // tag texts, plus a gap.
            int left=Theme.S(64)+Math.Max(TextRenderer.MeasureText(brand,Theme.Brand).Width,TextRenderer.MeasureText(tag,Theme.Small).Width)+Theme.S(26);

            // status chips, right to left
            int x=Width-Theme.S(16);
            // Each chip moves x left by its width and an 8-unit gap; for example a 50-wide text
            // gives a chip 80 wide.
            void Chip(string text,bool ok)
            {
                var ts=TextRenderer.MeasureText(text,Theme.SmallBold);
                int w=ts.Width+Theme.S(30);
                x-=w;
                using(var path=Theme.Round(new RectangleF(x,Theme.S(18),w,Theme.S(28)),Theme.Sf(14f)))
                using(var fill=new SolidBrush(Theme.Surface))
                using(var edge=new Pen(ok?Theme.Mix(Theme.Border,Theme.Good,0.35f):Theme.Mix(Theme.Border,Theme.Warn,0.6f)))
                {g.FillPath(fill,path);g.DrawPath(edge,path);}
                using(var dot=new SolidBrush(ok?Theme.Good:Theme.Warn))
                    g.FillEllipse(dot,x+Theme.S(11),Theme.S(29),Theme.S(7),Theme.S(7));
                TextRenderer.DrawText(g,text,Theme.SmallBold,new Point(x+Theme.S(22),Theme.S(24)),ok?Theme.Text:Theme.Warn,flags);
                x-=Theme.S(8);
            }
            // The first chip is the rightmost, so the order on screen from the right is Admin,
            // PresentMon, then Game settings.
            Chip(MainForm.IsAdmin()?"Admin":"Not admin",MainForm.IsAdmin());
            Chip("PresentMon",_f.PresentMonReady);
            Chip("Game settings",File.Exists(_f.Config.SettingsIni));

            int bw=Branding.BadgeWidth(g,Theme.S(40),false);
            // The badge and its separator are drawn only when they fit between the text and the
            // chips, with a 16-unit margin.
            if(bw>0&&left+bw+Theme.S(16)<x)
            {
                using(var sep=new Pen(Theme.Mix(Theme.Border,Theme.Gold,0.35f)))
                    g.DrawLine(sep,left-Theme.S(13),Theme.S(16),left-Theme.S(13),Height-Theme.S(16));
                Branding.DrawBadge(g,new Rectangle(left,Theme.S(12),bw,Theme.S(40)),false,null);
                left+=bw+Theme.S(24);
            }
            if(_f.Sys!=null)
            {
                string line=_f.Sys.ShortLine();
                var ls=TextRenderer.MeasureText(line,Theme.Small);
                // The system line is skipped when it would overlap the left content, and it is
                // hidden until Sys has been collected.
                if(x-ls.Width-Theme.S(16)>left)
                    TextRenderer.DrawText(g,line,Theme.Small,new Point(x-ls.Width-Theme.S(8),Theme.S(25)),Theme.Muted,flags);
            }
            // The bottom edge line separates the header from the content below.
            using(var bottom=new Pen(Theme.Border))g.DrawLine(bottom,0,Height-1,Width,Height-1);
        }
    }
}}
