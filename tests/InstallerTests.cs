/*
 * xUnit tests that drive the installer in two ways: through the setup wizard form, by simulating
 * clicks and pumping Windows Forms messages, and directly through SetupEngine and the programs'
 * Main methods, reached by reflection. Each test instance builds a fresh temporary folder, makes
 * it the current folder and clears the uninstall key in both the constructor and Dispose. Because
 * of this, one test's registry entry cannot leak into the next. The assertions check the bundle
 * files, the installation receipt, the config file and the registry values. They also check the
 * transaction journals left by repairs and rollbacks, and that refused operations leave every one
 * of these unchanged.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

// The tests share the current folder, the registry, the config location and the operation mutex.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaDor {
/// <summary>
/// Each test runs in a new folder that is also the current folder, so the wizard's default VST3 folder ("VST3" under Mono)
/// lands there, as does the config file through XDG_CONFIG_HOME; Mono's registry is moved to the temp folder.
/// </summary>
public sealed class InstallerTests : IDisposable {
    /// <summary>
    /// Subkey of the standard Uninstall location, where Windows lists installed programs; every
    /// registry helper below reads or writes only this key.
    /// </summary>
    const string KeyPath=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\audio.elvavel.positioner";
    /// <summary>
    /// Field initializers run before the constructor body, so previous holds the caller's current
    /// folder before the constructor replaces it. The "N" format gives 32 hex digits without
    /// hyphens, making each test folder name unique.
    /// </summary>
    readonly string dir=Path.Combine(Path.GetTempPath(),"anchor-test-"+Guid.NewGuid().ToString("N")),previous=Environment.CurrentDirectory;
    /// <summary>
    /// Data lies beside VST3, not inside it, so the data folder is outside the plug-in bundle
    /// unless a test passes another path.
    /// </summary>
    string Root{get{return Path.Combine(dir,"VST3");}} string Bundle{get{return Path.Combine(Root,"ANCHOR.vst3");}} string Data{get{return Path.Combine(dir,"data");}}
    string Receipt{get{return Payload("Contents/Resources/ELVAVEL-installation.xml");}} string Payload(string path){return Path.Combine(Bundle,path);}
    /// <summary>
    /// The static constructor runs once, before the first instance, so every test shares one
    /// registry folder; that is why each test clears the key itself.
    /// </summary>
    static InstallerTests(){Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",Path.Combine(Path.GetTempPath(),"anchor-test-registry"));}
    /// <summary>
    /// The leftover key is deleted after the environment is set, so the deletion goes to the
    /// relocated registry.
    /// </summary>
    public InstallerTests(){Directory.CreateDirectory(dir);Environment.CurrentDirectory=dir;Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",Path.Combine(dir,"config"));DeleteEntry();}
    /// <summary>
    /// The current folder is restored before the recursive delete, since Windows refuses to delete
    /// a folder that is some process's current directory.
    /// </summary>
    public void Dispose(){Environment.CurrentDirectory=previous;DeleteEntry();Directory.Delete(dir,true);}
    /// <summary>
    /// Both reading and writing go through the 64-bit view of the local-machine hive.
    /// </summary>
    static RegistryKey Machine(){return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);}
    /// <summary>
    /// With false as its second argument, DeleteSubKeyTree does not throw when the key is absent,
    /// so a clean start is fine.
    /// </summary>
    static void DeleteEntry(){using(var root=Machine())root.DeleteSubKeyTree(KeyPath,false);}
    /// <summary>
    /// Null means the whole key is gone. For a present key without that value,
    /// Convert.ToString(null) yields an empty string, so Assert.Null(Entry(...)) proves the key was
    /// removed.
    /// </summary>
    static string Entry(string name){using(var root=Machine())using(var key=root.OpenSubKey(KeyPath))return key==null?null:Convert.ToString(key.GetValue(name));}
    /// <summary>
    /// A null data argument picks Data; tests pass a path to try a data folder inside the bundle or
    /// one containing a quote.
    /// </summary>
    SetupEngine Engine(string data=null){return new SetupEngine(Root,data??Data,SetupForm.DefaultConfig());}
    /// <summary>
    /// Calls a program's Main as its executable does.
    /// </summary>
    static int Main(string program,params string[] args){return (int)typeof(SetupEngine).Assembly.GetType("TorlaDor."+program).GetMethod("Main",BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,new object[]{args});}
    /// <summary>
    /// Depth-first, parent before children. LinkLabel derives from Label, so link texts are
    /// collected too, in control order.
    /// </summary>
    static string[] Labels(Control control){return control.Controls.Cast<Control>().SelectMany(x=>(x is Label?new[]{x.Text}:new string[0]).Concat(Labels(x))).ToArray();}
    /// <summary>
    /// Uses the wizard as a user does: the link on the first page (null: 下一步), the data folder typed if given, then the
    /// action button; pumps messages until the result page. Returns the labels of both pages, or null if the form closed.
    /// </summary>
    static string Wizard(string link,string typedData=null,Action<SetupForm> whileBusy=null){
        // Anything the form posts through SynchronizationContext.Current is queued to this
        // thread's message loop and then runs during the DoEvents loop below.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form=new SetupForm();form.Show();Button next=(Button)form.AcceptButton;
        // LinkLabel has no public click method, so the protected OnLinkClicked is invoked with the
        // first link. Single throws unless exactly one link label among the form's grandchildren
        // has that text.
        if(link==null)next.PerformClick();else{LinkLabel label=form.Controls.Cast<Control>().SelectMany(x=>x.Controls.OfType<LinkLabel>()).Single(x=>x.Text==link);typeof(LinkLabel).GetMethod("OnLinkClicked",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(label,new object[]{new LinkLabelLinkClickedEventArgs(label.Links[0])});}
        // The last text box among the form's grandchildren is taken to be the data-folder field.
        if(typedData!=null)form.Controls.Cast<Control>().SelectMany(x=>x.Controls.OfType<TextBox>()).Last().Text=typedData;
        // choose captures the page before the action, such as the current data folder shown for a
        // repair. whileBusy runs immediately after the click, before any pumping.
        string[] choose=Labels(form);next.PerformClick();if(whileBusy!=null)whileBusy(form);
        // Pumps one round of messages per iteration until a label ends in either result word or
        // the form is gone, failing after one minute.
        for(DateTime until=DateTime.Now.AddMinutes(1);!form.IsDisposed&&!Labels(form).Any(x=>x.EndsWith("成功")||x.EndsWith("失败"));Application.DoEvents())Assert.True(DateTime.Now<until,"The wizard did not finish.");
        // Joining with "\n" lets callers assert that one label directly follows another, for
        // example the result label followed by the bundle path.
        if(form.IsDisposed)return null;string shown=string.Join("\n",choose.Concat(Labels(form)));form.Dispose();return shown;
    }

    [Fact] public void WizardInstallWritesBundleReceiptConfigDataAndUninstallEntry(){
        string shown=Wizard(null,Data);
        Assert.Contains("安装成功\n"+Bundle,shown);
        foreach(string path in PayloadDefinition.Paths)Assert.True(File.Exists(Payload(path)),path);
        Assert.Equal(Data,(string)XElement.Load(Receipt).Attribute("userData"));Assert.Equal(Data,File.ReadAllText(SetupForm.DefaultConfig()));
        Assert.True(Directory.Exists(Path.Combine(Data,"presets"))&&Directory.Exists(Path.Combine(Data,"installer-history")));
        // Expected format: the uninstaller path in quotes, then each flag followed by its value,
        // with every path quoted.
        Assert.Equal("\""+Payload("Contents/Resources/ANCHOR-Uninstall.exe")+"\" --uninstall --root \""+Root+"\" --data \""+Data+"\" --config \""+SetupForm.DefaultConfig()+"\"",Entry("UninstallString"));
        Assert.Equal("调度 / ANCHOR",Entry("DisplayName"));Assert.NotEqual("0",Entry("EstimatedSize"));
    }
    [Fact] public void WizardRepairRewritesChangedAndMissingFilesAndKeepsDataFromReceipt(){
        // Install(0) completes in these tests; the original module text is kept to confirm that
        // the repair restores it byte for byte.
        Engine().Install(0);string module=Payload("Contents/x86_64-win/ANCHOR.vst3"),notice=Payload("Contents/Resources/NOTICE"),preset=Path.Combine(Data,"presets","mine.elvavelmotion"),original=File.ReadAllText(module);
        File.WriteAllText(module,"changed");File.Delete(notice);File.WriteAllText(preset,"user");
        // No data folder is typed; the repair must take it from the existing receipt, as the next
        // assertion shows.
        string shown=Wizard("修复安装");
        Assert.Contains("当前安装使用："+Data,shown);Assert.Contains("修复安装成功",shown);
        Assert.Equal(original,File.ReadAllText(module));Assert.True(File.Exists(notice));Assert.Equal("user",File.ReadAllText(preset));
        // The completed upgrade keeps only its journal: the backups of the 26 files it found and their folders are cleaned.
        string transaction=(string)XElement.Load(Receipt).Attribute("transaction");
        Assert.Equal("true",(string)XElement.Load(Path.Combine(transaction,"transaction.xml")).Attribute("backupCleaned"));Assert.False(Directory.Exists(Path.Combine(transaction,"backup")));
    }
    [Fact] public void WizardUninstallRemovesOnlyOwnedFilesReceiptAndEntry(){
        Engine().Install(0);string note=Payload("user-note.txt"),preset=Path.Combine(Data,"presets","mine.elvavelmotion");File.WriteAllText(note,"mine");File.WriteAllText(preset,"user");
        Assert.Contains("卸载成功",Wizard("卸载"));
        // The note is not part of the payload, so it must be the bundle's only remaining entry.
        Assert.Equal(new[]{note},Directory.GetFileSystemEntries(Bundle));Assert.Null(Entry("UninstallString"));Assert.True(File.Exists(preset));
    }
    [Fact] public void WizardRecoverRollsBackAnInterruptedInstall(){
        // With FileCount+1 the engine throws InterruptedTest partway, leaving a receipt and a
        // config behind; that state makes the wizard offer recovery.
        Assert.Throws<InterruptedTest>(()=>Engine().Install(PayloadDefinition.FileCount+1));
        Assert.True(File.Exists(Receipt)&&File.Exists(SetupForm.DefaultConfig()));
        Assert.Contains("恢复安装成功",Wizard("恢复中断的安装"));
        // Only files are checked to be gone; empty folders may stay. The history must hold exactly
        // one journal, marked rolled-back.
        Assert.Empty(Directory.GetFiles(Bundle,"*",SearchOption.AllDirectories));Assert.False(File.Exists(SetupForm.DefaultConfig()));Assert.Null(Entry("UninstallString"));
        Assert.Equal("rolled-back",(string)XElement.Load(Directory.GetFiles(Path.Combine(Data,"installer-history"),"transaction.xml",SearchOption.AllDirectories).Single()).Attribute("status"));
    }
    [Fact] public void WizardShowsARefusalWithItsLogUnderTemp(){
        // A sibling bundle with the other name in the same VST3 folder is enough for the install
        // to be refused.
        Directory.CreateDirectory(Path.Combine(Root,"ELVAVEL.vst3"));
        // The dot does not match "\n", so the capture ends at the log label's line and gives just
        // the path.
        string shown=Wizard(null,Data),log=Regex.Match(shown,"日志：(.*)").Groups[1].Value;
        Assert.Contains("安装失败\nUninstall ELVAVEL from this VST3 directory before installing ANCHOR.",shown);
        // The log is under the system temp folder, not the test folder, so Dispose would not
        // remove it.
        Assert.StartsWith(Path.GetTempPath(),log);Assert.Contains("Uninstall ELVAVEL",File.ReadAllText(log));File.Delete(log);Assert.False(Directory.Exists(Bundle));
    }
    [Fact] public void ClosingWhileBusyAsksAndClosesWhenTheWorkEnds(){
        bool asked=false;
        // The form is closed while the work runs. A 1 ms timer treats any other open form as the
        // confirmation box and answers Yes. A null result means the wizard closed, and the receipt
        // shows the install still completed.
        Assert.Null(Wizard(null,Data,form=>{var timer=new System.Windows.Forms.Timer{Interval=1};timer.Tick+=delegate{foreach(Form box in Application.OpenForms.Cast<Form>().Where(x=>x!=form).ToList()){asked=true;timer.Stop();box.DialogResult=DialogResult.Yes;}};timer.Start();form.Close();}));
        Assert.True(asked);Assert.True(File.Exists(Receipt));
    }
    [Fact] public void SetupSelfTestPrintsItsSevenPassLines(){
        TextWriter console=Console.Out;var output=new StringWriter();Console.SetOut(output);
        // Output is restored in finally so a throwing Main does not leave later tests writing into
        // this buffer.
        try{Assert.Equal(0,Main("SetupProgram","--self-test",Path.Combine(dir,"self-test")));}finally{Console.SetOut(console);}
        Assert.Equal(7,output.ToString().Split('\n').Count(x=>x.StartsWith("PASS ")));
    }
    [Fact] public void RegisteredQuietUninstallRemovesBundleAndEntryAndKeepsData(){
        Engine().Install(0);string preset=Path.Combine(Data,"presets","mine.elvavelmotion");File.WriteAllText(preset,"user");
        string[] args=Regex.Matches(Entry("QuietUninstallString"),"\"([^\"]*)\"|(\\S+)").Cast<Match>().Skip(1).Select(x=>x.Groups[1].Success?x.Groups[1].Value:x.Value).ToArray();
        Assert.Equal(0,Main("UninstallProgram",args));
        Assert.False(Directory.Exists(Bundle));Assert.Null(Entry("UninstallString"));Assert.Equal("user",File.ReadAllText(preset));
    }
    [Theory]
    [InlineData("Unknown argument: --bogus","--uninstall","--bogus")]
    [InlineData("Missing value for --data","--uninstall","--data","--silent")]
    [InlineData("Choose install or uninstall, not both.","--uninstall","--install")]
    [InlineData("This executable can only uninstall ANCHOR.","--silent")]
    public void UninstallerRefusesBadArguments(string error,params string[] args){
        TextWriter console=Console.Error;var output=new StringWriter();Console.SetError(output);
        try{Assert.Equal(1,Main("UninstallProgram",args));}finally{Console.SetError(console);}
        Assert.Contains(error,output.ToString());
    }
    [Fact] public void SecondOperationIsRefusedWhileOneRuns(){
        using(var held=new ManualResetEventSlim())using(var release=new ManualResetEventSlim()){
            // The holder thread both acquires and disposes the operation lock; this thread only
            // signals it, so the lock is always released on the thread that took it.
            var holder=new Thread(()=>{using(InstallerOperation.Acquire()){held.Set();release.Wait();}});holder.Start();held.Wait();
            // release and Join in finally free the lock even when the assertion fails, so later
            // tests are not refused.
            try{Assert.Equal("Another ELVAVEL installation operation is running.",Assert.Throws<Exception>(()=>Engine().Install(0)).Message);}finally{release.Set();holder.Join();}
        }
        Assert.False(Directory.Exists(Bundle));
    }
    [Fact] public void RefusedOperationsChangeNothing(){
        // The refusal comes from the SetupEngine constructor itself, before any operation is
        // called.
        Assert.Equal("User data must be outside the plugin bundle.",Assert.Throws<Exception>(()=>Engine(Path.Combine(Bundle,"data"))).Message);
        // A manually copied bundle has no receipt and stays.
        string module=Payload("Contents/x86_64-win/ANCHOR.vst3");Directory.CreateDirectory(Path.GetDirectoryName(module));File.WriteAllText(module,"manual");
        Assert.StartsWith("No matching ELVAVEL installation receipt.",Assert.Throws<Exception>(()=>Engine().Uninstall()).Message);Assert.Equal("manual",File.ReadAllText(module));
        // An uninstall record of another installation stops the install before any plug-in file is written.
        string other=Path.Combine(dir,"other","ANCHOR.vst3");using(var root=Machine())using(var key=root.CreateSubKey(KeyPath))key.SetValue("InstallLocation",other);
        Assert.StartsWith("Another installation owns the uninstall record.",Assert.Throws<Exception>(()=>Engine().Install(0)).Message);
        Assert.Equal(new[]{module},Directory.GetFiles(Bundle,"*",SearchOption.AllDirectories));Assert.Equal(other,Entry("InstallLocation"));
        // A plug-in file that differs from the receipt stops the uninstall before anything is removed.
        DeleteEntry();Engine().Install(0);File.WriteAllText(module,"changed");
        Assert.StartsWith("Modified plugin file preserved.",Assert.Throws<Exception>(()=>Engine().Uninstall()).Message);
        // The file count and the surviving entry show that nothing was deleted when the uninstall
        // stopped.
        Assert.Equal(PayloadDefinition.FileCount+1,Directory.GetFiles(Bundle,"*",SearchOption.AllDirectories).Length);Assert.NotNull(Entry("UninstallString"));
    }
    [Fact] public void FailedInstallRollsBackFilesConfigAndEntry(){
        Engine().Install(0);string module=Payload("Contents/x86_64-win/ANCHOR.vst3");File.WriteAllText(module,"previous");
        string config=File.ReadAllText(SetupForm.DefaultConfig()),command=Entry("UninstallString");
        // A quote in the data folder passes the file writes but not the registered command line.
        IOException failure=Assert.Throws<IOException>(()=>Engine(Path.Combine(dir,"data\"2")).Install(0));
        // The prefix is 11 characters long, so Substring(11) leaves the journal path, whose status
        // must be rolled-back.
        Assert.StartsWith("已回滚本次安装。日志：",failure.Message);Assert.Equal("rolled-back",(string)XElement.Load(failure.Message.Substring(11)).Attribute("status"));
        // Module, config and uninstall command all match the earlier install's state, not the
        // failed one's.
        Assert.Equal("previous",File.ReadAllText(module));Assert.Equal(config,File.ReadAllText(SetupForm.DefaultConfig()));Assert.Equal(command,Entry("UninstallString"));
        Assert.Equal(Data,(string)XElement.Load(Receipt).Attribute("userData"));
    }
    [Theory]
    [InlineData("")][InlineData("Plugins")][InlineData(@"\\server\share\VST3")][InlineData(@"C:\Plug|ins")][InlineData(@"C:\existing-file")]
    public void InstallRootFallsBackToTheDefaultFolder(string typed){
        // Under Mono, colon and backslash are ordinary file-name characters, so these paths land
        // inside the test folder. The existing-file case then names a file rather than a folder.
        Directory.CreateDirectory(Path.GetFullPath("C:"));File.WriteAllText(Path.GetFullPath(@"C:\existing-file"),"a file, not a folder");
        // Each input must fall back to the default root: empty, relative, UNC share, a pipe
        // character, or an existing file.
        Assert.Equal(SetupForm.DefaultPluginRoot(),SetupForm.InstallRoot(typed));
    }
}
}
