/*
 * Installs a pitch-correction app and its VST3 bundle from resources embedded in this executable,
 * and the same executable later serves as its own uninstaller. With no arguments Main builds a
 * small window whose button runs Install. Install unpacks the embedded zip and runtime installer
 * into a temp folder, runs the runtime silently, copies the app and bundle, creates shortcuts and
 * writes an Add/Remove Programs entry. Install also copies this executable into the app folder and
 * registers it with /uninstall, which Main routes through a temp copy to Uninstall. The static
 * paths and controls are shared by these methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

static class Setup
{
    /// <summary>
    /// Folder for the app and the uninstaller copy; Uninstall deletes it recursively, including
    /// anything else placed in it.
    /// </summary>
    static string app = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Elrenex AutoTune");
    /// <summary>
    /// The VST3 bundle is a folder, replaced as a whole on install and removed on uninstall.
    /// </summary>
    static string vst = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3", "Elrenex AutoTune.vst3");
    /// <summary>
    /// Created in Main and used by Install; installHandler is kept in a field so Install can detach
    /// it once the button becomes Close.
    /// </summary>
    static Form form; static Label status; static Button button; static EventHandler installHandler;
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        // The uninstaller lives in the app folder, and a running exe cannot delete its own file.
        // So it copies itself to a uniquely named temp file, starts that copy with /uninstall-now and
        // its process id, and exits; the copy waits for that process to end so the folder can be
        // removed.
        if (args.Length>0 && args[0]=="/uninstall")
        {
            string helper=Path.Combine(Path.GetTempPath(),"ElrenexAutoTune-Uninstall-"+Guid.NewGuid().ToString("N")+".exe");
            File.Copy(Assembly.GetExecutingAssembly().Location,helper);
            Process.Start(new ProcessStartInfo(helper,"/uninstall-now "+Process.GetCurrentProcess().Id){UseShellExecute=false}); return;
        }
        // Second stage: polls every 100 ms until the process whose id came in args[1] exits.
        // GetProcessById throws ArgumentException when that process is already gone, which counts
        // as done waiting. Without an id it uninstalls at once.
        if (args.Length>0 && args[0]=="/uninstall-now"){if(args.Length>1)try{var parent=Process.GetProcessById(int.Parse(args[1]));while(!parent.HasExited)System.Threading.Thread.Sleep(100);}catch(ArgumentException){}Uninstall();return;}
        form=new Form{Text="Elrenex AutoTune Setup",ClientSize=new System.Drawing.Size(460,190),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,StartPosition=FormStartPosition.CenterScreen,BackColor=System.Drawing.Color.FromArgb(24,22,30),ForeColor=System.Drawing.Color.White};
        var title=new Label{Text="ELRENEX  /  AUTOTUNE",Font=new System.Drawing.Font("Segoe UI",19,System.Drawing.FontStyle.Bold),ForeColor=System.Drawing.Color.FromArgb(212,112,255),AutoSize=true,Location=new System.Drawing.Point(24,20)};
        status=new Label{Text="Install the standalone pitch-correction app and VST3 plug-in.",Font=new System.Drawing.Font("Segoe UI",10),AutoSize=false,Size=new System.Drawing.Size(410,40),Location=new System.Drawing.Point(27,70)};
        button=new Button{Text="Install",Font=new System.Drawing.Font("Segoe UI",10,System.Drawing.FontStyle.Bold),Size=new System.Drawing.Size(110,36),Location=new System.Drawing.Point(320,130),FlatStyle=FlatStyle.Flat,BackColor=System.Drawing.Color.FromArgb(120,45,165),ForeColor=System.Drawing.Color.White};
        installHandler=(s,e)=>Install(); button.Click+=installHandler;
        form.Controls.AddRange(new Control[]{title,status,button}); Application.Run(form);
    }
    static Stream Resource(string name){return Assembly.GetExecutingAssembly().GetManifestResourceStream(name);}
    static void Install()
    {
        // The button stays disabled while work runs so a click processed during DoEvents cannot
        // start a second install; the catch re-enables it for a retry.
        button.Enabled=false; string temp=Path.Combine(Path.GetTempPath(),"GaldaTor");
        try
        {
            // All work runs on the UI thread, so DoEvents follows each status change to let the
            // label repaint.
            status.Text="Preparing files…"; Application.DoEvents(); Directory.CreateDirectory(temp);
            string payload=Path.Combine(temp,"payload.zip"), redist=Path.Combine(temp,"vc_redist.x64.exe");
            using(var s=Resource("Elrenex.Payload")) using(var o=File.Create(payload)) s.CopyTo(o);
            using(var s=Resource("Elrenex.Redist")) using(var o=File.Create(redist)) s.CopyTo(o);
            // Any earlier extraction is removed first because ExtractToDirectory will not
            // overwrite existing files.
            string files=Path.Combine(temp,"files"); if(Directory.Exists(files))Directory.Delete(files,true); ZipFile.ExtractToDirectory(payload,files);
            status.Text="Installing Microsoft Visual C++ runtime…"; Application.DoEvents();
            // Runs the runtime installer hidden and blocks until it finishes; exit codes 0, 1638
            // and 3010 let setup continue, and any other code aborts through the catch with that
            // code in the message.
            var p=Process.Start(new ProcessStartInfo(redist,"/install /quiet /norestart"){UseShellExecute=false,CreateNoWindow=true}); p.WaitForExit();
            if(p.ExitCode!=0 && p.ExitCode!=1638 && p.ExitCode!=3010) throw new Exception("Visual C++ runtime installer returned "+p.ExitCode+".");
            status.Text="Copying ElrenexTune…"; Application.DoEvents();
            Directory.CreateDirectory(app); File.Copy(Path.Combine(files,"Elrenex AutoTune.exe"),Path.Combine(app,"Elrenex AutoTune.exe"),true);
            // Deleting the old bundle first keeps files from an earlier install from lingering in
            // the new one; the parent VST3 folder is created so CopyDirectory has somewhere to
            // write.
            if(Directory.Exists(vst))Directory.Delete(vst,true); Directory.CreateDirectory(Path.GetDirectoryName(vst));
            CopyDirectory(Path.Combine(files,"VST3","Elrenex AutoTune.vst3"),vst);
            // The running setup executable becomes the uninstaller; the registry entry below
            // launches it with /uninstall.
            string self=Assembly.GetExecutingAssembly().Location, uninstaller=Path.Combine(app,"Uninstall Elrenex AutoTune.exe"); File.Copy(self,uninstaller,true);
            object shell=Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            string start=Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), folder=Path.Combine(start,"ElrenexBeatz"); Directory.CreateDirectory(folder);
            Shortcut(shell,Path.Combine(folder,"Elrenex AutoTune.lnk"),Path.Combine(app,"Elrenex AutoTune.exe")); Shortcut(shell,Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Elrenex AutoTune.lnk"),Path.Combine(app,"Elrenex AutoTune.exe"));
            // Writing under HKLM needs write access there; if it is denied, the exception goes to
            // the catch and no uninstall entry is recorded.
            using(var key=Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElrenexAutoTune")){key.SetValue("DisplayName","Elrenex AutoTune");key.SetValue("DisplayVersion","1.0.0");key.SetValue("Publisher","ElrenexBeatz");key.SetValue("InstallLocation",app);key.SetValue("UninstallString","\""+uninstaller+"\" /uninstall");}
            // The Install handler is swapped for one that closes the form, so a further click
            // closes the window instead of installing again.
            status.Text="Installation complete. Restart your DAW and scan for VST3 plug-ins."; button.Text="Close"; button.Enabled=true; button.Click-=installHandler; button.Click+=(s,e)=>form.Close();
        }catch(Exception ex){MessageBox.Show(form,"Installation failed:\n"+ex.Message,"Elrenex AutoTune Setup",MessageBoxButtons.OK,MessageBoxIcon.Error);button.Enabled=true;}
    }
    /// <summary>
    /// Drives the WScript.Shell COM object through dynamic late binding; the shortcut's working
    /// directory is the target's own folder.
    /// </summary>
    static void Shortcut(dynamic shell,string path,string target){dynamic s=shell.CreateShortcut(path);s.TargetPath=target;s.WorkingDirectory=Path.GetDirectoryName(target);s.Description="Elrenex AutoTune vocal pitch correction";s.Save();}
    /// <summary>
    /// Recursively mirrors src into dst, overwriting files with the same name; files already in dst
    /// but absent from src stay.
    /// </summary>
    static void CopyDirectory(string src,string dst){Directory.CreateDirectory(dst);foreach(var f in Directory.GetFiles(src))File.Copy(f,Path.Combine(dst,Path.GetFileName(f)),true);foreach(var d in Directory.GetDirectories(src))CopyDirectory(d,Path.Combine(dst,Path.GetFileName(d)));}
    /// <summary>
    /// Removes the app folder, the bundle, the Start-menu folder, the desktop shortcut and the
    /// registry key in that order, skipping any already absent (DeleteSubKeyTree with false does
    /// not throw on a missing key); the first exception stops the remaining steps and is shown.
    /// </summary>
    static void Uninstall(){try{if(Directory.Exists(app))Directory.Delete(app,true);if(Directory.Exists(vst))Directory.Delete(vst,true);string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),"ElrenexBeatz");if(Directory.Exists(folder))Directory.Delete(folder,true);string desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Elrenex AutoTune.lnk");if(File.Exists(desktop))File.Delete(desktop);Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ElrenexAutoTune",false);MessageBox.Show("Elrenex AutoTune was removed.","Elrenex AutoTune",MessageBoxButtons.OK,MessageBoxIcon.Information);}catch(Exception ex){MessageBox.Show("Uninstall failed: "+ex.Message);}}
}
