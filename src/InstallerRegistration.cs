/*
 * Keeps the Windows uninstall entry in the 64-bit HKLM view in step with one installation target.
 * Snapshot saves the listed values to XML so that Restore can return the key to that state. Write
 * records a fresh entry that points at the bundled uninstaller, and Remove deletes the entry. Each
 * of the four first runs CheckOwner on the current key, so an entry recorded for another location
 * throws before anything is read or changed.
 */
using System;
using System.Linq;
using System.IO;
using Microsoft.Win32;
using System.Xml.Linq;

namespace TorlaDor {
 static class InstallerRegistration{const string KeyPath=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\audio.elvavel.positioner";
  /// <summary>
  /// These are the only values Snapshot saves and Restore clears or accepts back; any other values
  /// under the key are left as they are.
  /// </summary>
  static readonly string[] Names={"DisplayName","DisplayVersion","Publisher","InstallLocation","UninstallString","QuietUninstallString","DisplayIcon","EstimatedSize","NoModify","NoRepair"};
  /// <summary>
  /// Registry64 selects the 64-bit view whatever the process bitness. Quote refuses text containing
  /// a quote or NUL because either would break the quoted command line.
  /// </summary>
  static RegistryKey Root(){return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64);}static string Quote(string value){if(value.Contains("\"")||value.IndexOf('\0')>=0)throw new Exception("Invalid command path.");return "\""+value+"\"";}
  /// <summary>
  /// The uninstall entry may be touched only when it records this target, or a ELVAVEL.vst3
  /// sibling that no longer exists on disk; any other owner stops the operation.
  /// </summary>
  static void CheckOwner(RegistryKey key,string target){if(key==null)return;string old=key.GetValue("InstallLocation") as string;if(string.Equals(old,target,StringComparison.OrdinalIgnoreCase))return;string legacy=Path.Combine(Path.GetDirectoryName(target),"ELVAVEL.vst3");if(string.Equals(old,legacy,StringComparison.OrdinalIgnoreCase)&&!Directory.Exists(legacy)&&!File.Exists(legacy))return;throw new Exception("Another installation owns the uninstall record. Uninstall ELVAVEL before installing ANCHOR.");}
  /// <summary>
  /// Each present value becomes a value element holding its text, its name and its kind, so a DWord
  /// 1 is saved as "1" with kind DWord.
  /// </summary>
  public static XElement Snapshot(string target){XElement result=new XElement("registration");using(var root=Root()){using(var key=root.OpenSubKey(KeyPath)){CheckOwner(key,target);result.SetAttributeValue("existed",key!=null);if(key!=null)foreach(string name in Names){object value=key.GetValue(name);if(value!=null)result.Add(new XElement("value",new XAttribute("name",name),new XAttribute("kind",key.GetValueKind(name).ToString()),value));}}}return result;}
  /// <summary>
  /// If the key did not exist when captured, it is deleted. Otherwise the listed values are cleared
  /// first so that none written after the snapshot remain. Only String and DWord kinds are written
  /// back.
  /// </summary>
  public static void Restore(XElement saved,string target){if(saved==null)return;using(var root=Root()){using(var current=root.OpenSubKey(KeyPath))CheckOwner(current,target);if(!(bool)saved.Attribute("existed")){root.DeleteSubKey(KeyPath,false);return;}using(var key=root.CreateSubKey(KeyPath)){foreach(string name in Names)key.DeleteValue(name,false);foreach(XElement item in saved.Elements("value")){string name=(string)item.Attribute("name");string kind=(string)item.Attribute("kind");if(!Names.Contains(name)||(kind!="String"&&kind!="DWord"))throw new Exception("Unexpected saved ARP value.");if(kind=="DWord")key.SetValue(name,int.Parse(item.Value),RegistryValueKind.DWord);else key.SetValue(name,item.Value,RegistryValueKind.String);}}}}
  /// <summary>
  /// EstimatedSize is in kilobytes, rounded up: 1025 bytes gives (1025+1023)/1024 = 2, and checked
  /// throws if the result exceeds int. The command passes the parent of target as --root.
  /// </summary>
  public static void Write(string target,string data,string config,long bytes){string uninstaller=Path.Combine(target,"Contents","Resources","ANCHOR-Uninstall.exe");if(!File.Exists(uninstaller))throw new Exception("Missing payload-free uninstaller.");string command=Quote(uninstaller)+" --uninstall --root "+Quote(Path.GetDirectoryName(target))+" --data "+Quote(data)+" --config "+Quote(config);using(var root=Root()){using(var current=root.OpenSubKey(KeyPath))CheckOwner(current,target);using(var key=root.CreateSubKey(KeyPath)){key.SetValue("DisplayName","调度 / ANCHOR");key.SetValue("DisplayVersion",PayloadDefinition.Version);key.SetValue("Publisher","ANCHOR");key.SetValue("InstallLocation",target);key.SetValue("UninstallString",command);key.SetValue("QuietUninstallString",command+" --silent");key.SetValue("DisplayIcon",uninstaller);key.SetValue("EstimatedSize",checked((int)((bytes+1023)/1024)),RegistryValueKind.DWord);key.SetValue("NoModify",1,RegistryValueKind.DWord);key.SetValue("NoRepair",1,RegistryValueKind.DWord);}}}
  /// <summary>
  /// Passing false lets an already absent key be ignored.
  /// </summary>
  public static void Remove(string target){using(var root=Root()){using(var key=root.OpenSubKey(KeyPath))CheckOwner(key,target);root.DeleteSubKey(KeyPath,false);}}
 }
}
