/*
 * Parses the uninstaller's command line and removes the ANCHOR plugin from a VST3 root, along with
 * its data and config folders. Run validates the arguments and resolves the paths. When it runs
 * from inside the installed ANCHOR.vst3 bundle, it copies itself to the temp folder and starts
 * that copy as a worker; the worker waits for the original process to exit, runs the engine's
 * uninstall, then schedules its own deletion at reboot. Both entry points print any exception and
 * return 1. PayloadDefinition lists the 25 bundle-relative files of version 1.0.0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace TorlaDor {
internal static class InstallerCli {
    /// <summary>
    /// With a null replacement and flag 4 (delay until reboot), Windows deletes the file at the
    /// next restart, which lets the temp worker remove its own locked executable.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool MoveFileEx(string existing, string replacement, int flags);
    /// <summary>
    /// Returns the token after the option as an absolute path, or the fallback if the option is
    /// absent; a following token that begins with "--" counts as a missing value.
    /// </summary>
    static string Value(string[] args, string name, string fallback) { int i=Array.IndexOf(args,name); if(i<0)return fallback; if(i+1>=args.Length||args[i+1].StartsWith("--"))throw new Exception("Missing value for "+name); return Path.GetFullPath(args[i+1]); }
    /// <summary>
    /// Trailing backslashes are doubled so the closing quote still ends the argument under Windows
    /// parsing, e.g. C:\VST3\ becomes "C:\VST3\\"; embedded quotes and NUL are rejected because
    /// this scheme cannot escape them.
    /// </summary>
    static string Quote(string value) { if(value.Contains("\"")||value.IndexOf('\0')>=0)throw new Exception("Invalid CLI path."); return "\""+Regex.Replace(value,@"(\\+)$","$1$1")+"\""; }
    public static int Run(string[] args) {
        string[] known={"--silent","--uninstall","--install","--root","--data","--config","--uninstall-worker","--parent-pid"};
        // Skips the token after each value-taking option, so paths and the pid are not checked
        // against the known list.
        for(int i=0;i<args.Length;i++){if(!known.Contains(args[i]))throw new Exception("Unknown argument: "+args[i]);if(args[i]=="--root"||args[i]=="--data"||args[i]=="--config"||args[i]=="--parent-pid")i++;}
        string root=Value(args,"--root",Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),"VST3"));
        string data=Value(args,"--data",SetupForm.DefaultData()),config=Value(args,"--config",SetupForm.DefaultConfig());
        bool uninstall=args.Contains("--uninstall");
        if(uninstall&&args.Contains("--install"))throw new Exception("Choose install or uninstall, not both.");
        int parentIndex=Array.IndexOf(args,"--parent-pid");
        // Only the worker may name a parent. It waits up to 30 seconds for that process to exit,
        // and an ArgumentException means the process is already gone. A non-numeric pid throws
        // from int.Parse.
        if(parentIndex>=0){ if(!args.Contains("--uninstall-worker")||parentIndex+1>=args.Length)throw new Exception("Invalid worker parent.");int parentId=int.Parse(args[parentIndex+1]);try{using(Process parent=Process.GetProcessById(parentId)){if(!parent.WaitForExit(30000))throw new Exception("Installed uninstaller is still running.");}}catch(ArgumentException){} }
        if(uninstall){
            string executable=Assembly.GetExecutingAssembly().Location,installed=Path.Combine(root,"ANCHOR.vst3");
            // A running executable cannot be deleted, so a copy inside the bundle hands off to a
            // temp copy and returns without uninstalling anything itself.
            if(executable.StartsWith(installed.TrimEnd('\\')+"\\",StringComparison.OrdinalIgnoreCase)){
                string temporary=Path.Combine(Path.GetTempPath(),"ELVAVEL-uninstall-"+Guid.NewGuid().ToString("N")+".exe");File.Copy(executable,temporary);
                // The worker gets this process id so it can wait for this process to exit and
                // release the bundle executable; the absolute paths are passed on quoted.
                ProcessStartInfo start=new ProcessStartInfo(temporary,"--uninstall --silent --uninstall-worker --parent-pid "+Process.GetCurrentProcess().Id+" --root "+Quote(root)+" --data "+Quote(data)+" --config "+Quote(config));start.UseShellExecute=false;start.CreateNoWindow=true;Process worker=Process.Start(start);if(worker==null)throw new Exception("Could not start uninstaller worker.");return 0;
            }
            new SetupEngine(root,data,config,true).Uninstall();
            // Before scheduling deletion, the worker checks its own name prefix and that it lives
            // under the temp folder. If the reboot deletion cannot be registered, the copy is kept
            // and its path is printed.
            if(args.Contains("--uninstall-worker")){string name=Path.GetFileName(executable);if(!name.StartsWith("ELVAVEL-uninstall-",StringComparison.Ordinal)||!executable.StartsWith(Path.GetFullPath(Path.GetTempPath()),StringComparison.OrdinalIgnoreCase))throw new Exception("Unexpected worker path.");if(!MoveFileEx(executable,null,4))Console.Error.WriteLine("Temporary worker retained until manual cleanup: "+executable);}return 0;
        }
        // Without --uninstall, every path through Run ends in an exception.
        if(args.Contains("--uninstall-worker"))throw new Exception("Worker flag requires uninstall.");throw new Exception("This executable can only uninstall ANCHOR.");
    }
}
static class UninstallProgram { [STAThread] static int Main(string[] args){try{return InstallerCli.Run(args);}catch(Exception error){Console.Error.WriteLine(error);return 1;}}}
/// <summary>
/// Runs the wizard, or with --self-test DIR the engine's self-test in that new folder; any failure prints and returns 1.
/// </summary>
static class SetupProgram { [STAThread] static int Main(string[] args){try{if(args.Length==2&&args[0]=="--self-test"){new SetupEngine(args[1],args[1],args[1]).SelfTest(args[1]);return 0;}Application.Run(new SetupForm());return 0;}catch(Exception error){Console.Error.WriteLine(error);return 1;}}}

internal static class PayloadDefinition {
    /// <summary>
    /// FileCount matches the 25 entries in Paths, which are relative to the bundle root and use
    /// forward slashes.
    /// </summary>
    public const string Version="1.0.0"; public const int FileCount=25;
    public static readonly string[] Paths={"Contents/Resources/ANCHOR-Uninstall.exe","Contents/Resources/LICENSE","Contents/Resources/NOTICE","Contents/Resources/licenses/AGPL-3.0.md","Contents/Resources/licenses/Inter-OFL.txt","Contents/Resources/licenses/JUCE-LICENSE.md","Contents/Resources/licenses/NotoSansSC-OFL.txt","Contents/Resources/licenses/SteamAudio-LICENSE.md","Contents/Resources/licenses/SteamAudio-THIRDPARTY.md","Contents/Resources/licenses/SteamAudio-runtime-package-THIRDPARTY.md","Contents/Resources/licenses/VST3-SDK-LICENSE.txt","Contents/Resources/presets/motion/00-still.elvavelmotion","Contents/Resources/presets/motion/01-line.elvavelmotion","Contents/Resources/presets/motion/02-orbit.elvavelmotion","Contents/Resources/presets/motion/03-flyby.elvavelmotion","Contents/Resources/presets/motion/04-sway.elvavelmotion","Contents/Resources/presets/motion/05-spiral.elvavelmotion","Contents/Resources/presets/motion/06-ascend.elvavelmotion","Contents/Resources/presets/motion/07-sweep.elvavelmotion","Contents/Resources/presets/motion/08-figure8.elvavelmotion","Contents/Resources/presets/motion/09-overhead.elvavelmotion","Contents/Resources/presets/motion/10-approach.elvavelmotion","Contents/Resources/presets/motion/11-throw.elvavelmotion","Contents/x86_64-win/ANCHOR.vst3","Contents/x86_64-win/phonon.dll"};
}
}
