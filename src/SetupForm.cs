/*
 * Runs a four-page setup wizard: welcome, location, progress and result. The welcome page starts
 * an install, repair, uninstall or recovery; each choice sets mode and opens the location page. On
 * that page the primary button runs SetupEngine on a background task and reports progress back to
 * the form. The result page shows the target, or the failure text with a log path. The page index
 * sets button texts and visibility, and the content panel is rebuilt on every page change.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;

namespace TorlaDor {
    sealed class SetupForm : Form {
        static readonly Color Ink=Color.FromArgb(232,232,228),Muted=Color.FromArgb(165,165,165),Background=Color.FromArgb(30,32,36),Accent=Color.FromArgb(214,186,140);
        readonly Panel content=new Panel{Bounds=new Rectangle(0,72,640,352)};
        readonly TextBox plugin=new TextBox(),data=new TextBox();
        readonly Button back=new Button(),next=new Button();
        /// <summary>
        /// busy is true while Run awaits the engine. closeAfterWork records a close request made
        /// during that time so the form closes once the work ends.
        /// </summary>
        int page;bool busy,closeAfterWork;
        /// <summary>
        /// Indexed by page: 0 welcome, 1 location, 2 progress, 3 result.
        /// </summary>
        readonly string[] titles={"欢迎安装","选择位置","正在处理…","完成"};
        /// <summary>
        /// mode is the operation label shown on the location button and matched in Run. failure
        /// stays empty on success, and the result page chooses its texts and buttons from that. log
        /// holds the written log path or a message saying it could not be written.
        /// </summary>
        string mode="安装",target="",log="",failure="",installedData="";
        Label step,percent;ProgressBar progressBar;
        public SetupForm(){Text="ANCHOR V1.0.0";Icon=System.Drawing.Icon.ExtractAssociatedIcon(typeof(SetupForm).Assembly.Location);
            ClientSize=new Size(640,480);Font=new Font("Microsoft YaHei",10);BackColor=Background;ForeColor=Ink;
            FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;StartPosition=FormStartPosition.CenterScreen;
            var icon=new PictureBox{Bounds=new Rectangle(24,12,48,48),Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom};Controls.Add(icon);
            LabelAt(this,"调度 / ANCHOR",84,9,510,30,18,Ink,true);
            LabelAt(this,"V1.0.0 · Windows x64 VST3",84,41,510,22,11,Color.FromArgb(138,138,138));
            Controls.Add(content);
            StyleButton(back,false);StyleButton(next,true);back.SetBounds(368,435,112,34);next.SetBounds(496,435,120,34);
            Controls.Add(back);Controls.Add(next);AcceptButton=next;
            // On page 1 this returns to the welcome page. On page 3 it opens the install folder or
            // the log.
            back.Click+=(s,e)=>{if(page==1)ShowPage(0);else if(page==3)OpenResult();};
            // Page 0 resets mode to a plain install. Page 2 never reaches this handler because the
            // button is disabled there.
            next.Click+=async(s,e)=>{
                if(page==0){mode="安装";ReadInstalledData();ShowPage(1);}else if(page==1)await Run();else if(page==3)Close();
            };
            // Defaults are set before the first ShowPage so the welcome page can look for a
            // receipt under the default plugin root.
            plugin.Text=DefaultPluginRoot();data.Text=DefaultData();ShowPage(0);
        }
        static Label LabelAt(Control parent,string text,int x,int y,int w,int h,float px,Color color,bool bold=false){var l=new Label{Text=text,Bounds=new Rectangle(x,y,w,h),ForeColor=color,Font=new Font("Microsoft YaHei",px,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel)};parent.Controls.Add(l);return l;}
        /// <summary>
        /// The rounded region is rebuilt on every resize with 12-pixel corner arcs, and the
        /// previous Region is disposed. Sizes below 6 pixels are skipped.
        /// </summary>
        static void StyleButton(Button button,bool primary){button.FlatStyle=FlatStyle.Flat;button.FlatAppearance.BorderColor=Color.FromArgb(74,74,74);button.FlatAppearance.BorderSize=primary?0:1;button.BackColor=primary?Accent:Background;button.ForeColor=primary?Color.FromArgb(26,28,34):Color.FromArgb(200,200,200);button.Cursor=Cursors.Hand;button.SizeChanged+=delegate{if(button.Width<6||button.Height<6)return;using(var path=new System.Drawing.Drawing2D.GraphicsPath()){int r=button.Width,b=button.Height,diameter=12;path.AddArc(0,0,diameter,diameter,180,90);path.AddArc(r-diameter,0,diameter,diameter,270,90);path.AddArc(r-diameter,b-diameter,diameter,diameter,0,90);path.AddArc(0,b-diameter,diameter,diameter,90,90);path.CloseFigure();var old=button.Region;button.Region=new Region(path);if(old!=null)old.Dispose();}};}
        void ShowPage(int value){page=value;
            // The two path boxes are detached rather than disposed, so they keep the user's input
            // across pages. Disposing each remaining control removes it from the panel, which ends
            // the loop.
            content.Controls.Remove(plugin);content.Controls.Remove(data);while(content.Controls.Count>0)content.Controls[0].Dispose();LabelAt(content,titles[page],24,24,592,36,25,Ink,true);
            // On failure, back opens the log, so it is enabled only when that log file exists.
            back.Visible=page==1||page==3;back.Enabled=page!=3||failure.Length==0||File.Exists(log);
            next.Enabled=page!=2;next.Text=page==0?"下一步":page==1?mode:page==2?"请稍候":failure.Length==0?"完成":"关闭";
            back.Text=page==3?(failure.Length==0?"打开安装目录":"查看日志"):"上一步";
            if(page==0){LabelAt(content,"ANCHOR 是一个把声音精确放置在三维空间里的 VST3 插件。\n\n安装内容\n  · ANCHOR.vst3（插件本体）\n  · 卸载程序\n  · 许可证与第三方声明\n\n需要 Windows 10/11 x64，以及支持 AVX2 的 CPU。",24,78,590,224,15,Ink);
                    Link("修复安装",330,delegate{Maintain("修复安装");});Link("卸载",430,delegate{Maintain("卸载");});Link("恢复中断的安装",484,delegate{Maintain("恢复安装");});
                    if(File.Exists(ReceiptAt(plugin.Text)))LabelAt(content,"已检测到 ANCHOR，可修复或卸载。",24,315,290,25,13,Accent);}
            else if(page==1){LabelAt(content,"VST3 插件目录",24,75,592,22,15,Ink);PathRow(plugin,104);LabelAt(content,"用户数据目录（预设、备份、日志；升级与卸载均保留）",24,160,592,22,15,Ink);PathRow(data,189);LabelAt(content,"自定义目录可能需要在宿主中添加扫描路径。\n默认目录可被大多数宿主自动识别。",24,240,592,58,13,Muted);if(installedData.Length>0)LabelAt(content,"当前安装使用："+installedData,24,299,592,38,13,Accent);}
            else if(page==2){progressBar=new ProgressBar{Bounds=new Rectangle(24,109,512,23)};content.Controls.Add(progressBar);percent=LabelAt(content,"0%",550,107,65,26,15,Ink);step=LabelAt(content,"校验安装包完整性…",24,155,592,48,15,Muted);}
            else{bool ok=failure.Length==0;LabelAt(content,ok?mode+"成功":mode+"失败",24,75,592,36,22,ok?Accent:Color.Salmon,true);
                LabelAt(content,ok?target+(mode=="安装"||mode=="修复安装"?"\n\n"+(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName=="en"?"Scan for plugins in your DAW to find ANCHOR":"在你的宿主软件中扫描插件即可找到 ANCHOR"):""):failure+"\n\n日志："+log,24,125,592,208,15,Ink);}
        }
        void Link(string text,int x,Action click){var link=new LinkLabel{Text=text,AutoSize=true,Location=new Point(x,315),LinkColor=Muted,ActiveLinkColor=Accent};link.LinkClicked+=delegate{click();};content.Controls.Add(link);}        
        static string ReceiptAt(string root){return Path.Combine(root,"ANCHOR.vst3","Contents","Resources","ELVAVEL-installation.xml");}
        void Maintain(string operation){mode=operation;ReadInstalledData();ShowPage(1);}
        /// <summary>
        /// A userData path in the receipt wins. Without a receipt, the path in the config file is
        /// used only if it holds an installer-history folder. IO, access and XML errors keep the
        /// current data path.
        /// </summary>
        void ReadInstalledData(){installedData="";try{string receipt=ReceiptAt(plugin.Text);if(File.Exists(receipt)){installedData=(string)XElement.Load(receipt).Attribute("userData")??"";if(installedData.Length>0)data.Text=installedData;}else if(File.Exists(DefaultConfig())){string path=File.ReadAllText(DefaultConfig()).Trim();if(Directory.Exists(Path.Combine(path,"installer-history")))data.Text=path;}}catch(IOException){}catch(UnauthorizedAccessException){}catch(System.Xml.XmlException){}}
        void PathRow(TextBox box,int y){box.SetBounds(24,y+4,475,26);box.BorderStyle=BorderStyle.FixedSingle;box.BackColor=Color.FromArgb(42,44,48);box.ForeColor=Ink;content.Controls.Add(box);
            var browse=new Button{Text="浏览…"};StyleButton(browse,false);browse.SetBounds(516,y,100,34);browse.Click+=delegate{using(var dialog=new FolderBrowserDialog()){dialog.SelectedPath=box.Text;if(dialog.ShowDialog()==DialogResult.OK)box.Text=dialog.SelectedPath;}};content.Controls.Add(browse);}
        /// <summary>
        /// The percentage is computed with integer division: 37 of 120 gives 3700/120 = 30. A Total
        /// of 0 shows 0%. Updates arriving after the page has changed are ignored.
        /// </summary>
        void RenderProgress(SetupProgress update){if(page!=2)return;int value=update.Total==0?0:update.Count*100/update.Total;progressBar.Value=value;percent.Text=value+"%";step.Text=update.Stage+(update.Stage=="正在释放文件"?" ("+update.Count+"/"+update.Total+")…":"");}
        async Task Run(){failure=log="";busy=true;ShowPage(2);var report=new Progress<SetupProgress>(RenderProgress);
            // Field values are copied to locals before Task.Run so the background work does not
            // touch controls. Install and repair pass the root through InstallRoot; uninstall and
            // recovery use it unchanged. On error, the inner exception's message is appended and
            // the full exception is written to a uniquely named temp log.
            try{string root=plugin.Text,folder=data.Text;string action=mode;target=await Task.Run(delegate{bool install=action=="安装"||action=="修复安装";var engine=new SetupEngine(install?InstallRoot(root):root,folder,DefaultConfig(),false);if(install)engine.Install(0,report);else if(action=="卸载")engine.Uninstall();else engine.Recover();return engine.Target;});}
                catch(Exception exception){failure=exception.Message+(exception.InnerException==null?"":"\n"+exception.InnerException.Message);try{log=Path.Combine(Path.GetTempPath(),"ANCHOR-Setup-"+Guid.NewGuid().ToString("N")+".log");File.WriteAllText(log,exception.ToString());}catch(IOException){log="无法写入日志";}catch(UnauthorizedAccessException){log="无法写入日志";}}
                finally{busy=false;}ShowPage(3);if(closeAfterWork)Close();
        }
        /// <summary>
        /// On success this opens target, or its parent when target is not an existing directory. On
        /// failure it opens the log, and any start error is shown in a message box.
        /// </summary>
        void OpenResult(){string path=failure.Length==0?(Directory.Exists(target)?target:Path.GetDirectoryName(target)):log;try{System.Diagnostics.Process.Start(path);}catch(Exception exception){MessageBox.Show(this,exception.Message,Text);}}
        /// <summary>
        /// Closing while busy is always cancelled. If the user confirms, Run closes the form after
        /// the operation finishes.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e){if(busy){e.Cancel=true;if(MessageBox.Show(this,"安装未完成，确定退出？当前操作将安全结束后关闭。",Text,MessageBoxButtons.YesNo)==DialogResult.Yes)closeAfterWork=true;}base.OnFormClosing(e);}
        public static string DefaultPluginRoot(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),"VST3");}
        /// <summary>
        /// Accepts only an absolute drive-letter path with none of the listed characters after the
        /// drive. Anything else, or a path naming an existing file, falls back to the default. For
        /// example, "D:/Plugins" becomes "D:\Plugins", while "Plugins" gives the default.
        /// </summary>
        public static string InstallRoot(string value){string text=(value??"").Trim();try{if(text.Length>=3&&char.IsLetter(text[0])&&text[1]==':'&&(text[2]=='\\'||text[2]=='/')&&text.Substring(2).IndexOfAny(new[]{'<','>','"','|','?','*',':'})<0){string fullPath=Path.GetFullPath(text);if(!File.Exists(fullPath))return fullPath;}}catch(ArgumentException){}catch(NotSupportedException){}catch(PathTooLongException){}return DefaultPluginRoot();}
        /// <summary>
        /// Uses Documents\ANCHOR when it can be written, otherwise ANCHOR under the roaming
        /// application data folder.
        /// </summary>
        public static string DefaultData(){string documents=Environment.GetFolderPath(Environment.SpecialFolder.Personal);string preferred=Path.Combine(documents,"ANCHOR");if(!string.IsNullOrEmpty(documents)&&CanWrite(preferred))return preferred;return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"ANCHOR");}
        /// <summary>
        /// Creates the directory as a side effect. The probe file has a random name and
        /// FileOptions.DeleteOnClose, so it is removed when the stream closes.
        /// </summary>
        static bool CanWrite(string directory){try{Directory.CreateDirectory(directory);using(var probe=new FileStream(Path.Combine(directory,".anchor-write-"+Guid.NewGuid().ToString("N")),FileMode.CreateNew,FileAccess.Write,FileShare.None,1,FileOptions.DeleteOnClose))probe.WriteByte(0);return true;}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
        public static string DefaultConfig(){return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"ELVAVEL","user-data-directory.txt");}
    }
}
