/*
 * Holds a machine-wide named mutex so installer operations cannot overlap. Acquire tries once
 * without waiting, counts an abandoned mutex as held, and otherwise throws; Dispose releases the
 * mutex only while held.
 */
using System;
using System.Security.Cryptography;
using System.Threading;

namespace TorlaDor {
 sealed class InstallerOperation:IDisposable{readonly Mutex mutex;bool held;InstallerOperation(){mutex=new Mutex(false,"Global\\ELVAVEL-installation-audio.elvavel.positioner");try{held=mutex.WaitOne(0);}catch(AbandonedMutexException){held=true;}if(!held){mutex.Dispose();throw new Exception("Another ELVAVEL installation operation is running.");}}public static InstallerOperation Acquire(){return new InstallerOperation();}public void Dispose(){if(held){held=false;mutex.ReleaseMutex();}mutex.Dispose();}}
}
