using System;using System.Threading;using System.Threading.Tasks;using System.Collections.Generic;using System.Diagnostics;using System.IO;using System.Linq;using System.Runtime.InteropServices;using System.Text;using System.Text.Json;namespace Emds.Core.Insight;
/// <summary>
/// Reads the operating system and approved local-compute binaries to derive the
/// host snapshot and to read model metadata. No file outside RAM, disk, and the
/// approved local-compute binaries is read; no network.
/// </summary>
internal sealed class InsightMemoryEnvironment:IInsightMemoryEnvironment
{
public async Task<InsightHostSnapshot> ReadSnapshotAsync(string serverPath,bool listDevices,CancellationToken token)
{
// On darwin no vendor adapters are read, so the device list falls back to an empty array there.
var (total,available)=InsightHardware.ProbeRam();var os=InsightHardware.HostOs();var vendor=os=="darwin"?Array.Empty<InsightDeviceMemory>():InsightHardware.VendorAdapters();
IReadOnlyList<InsightDeviceMemory>? devices=null;
if(listDevices)
{
try
{
var listing=ProbeServerAsync(serverPath,"--list-devices",token).ConfigureAwait(false);
// The probe is awaited here so that its failures reach the catch below; only the listed exception
// types are swallowed.
devices=InsightHardware.MergeVendorFree(InsightMemoryPolicy.ParseDevices(await listing),vendor);
}
catch(Exception ex) when(ex is InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
{
Trace.TraceWarning("EMDS GPU device probe unavailable; using the vendor probe: {0}",ex.Message);
devices=null;
}
}
// Vendor adapters stand in both when listing was not requested and when the server probe failed.
devices??=vendor;
// Dedicated VRAM is read only on Windows; every other host reports 0.
var vram=os=="windows"?InsightHardware.DedicatedVram():0;
return new(os,total,available,InsightHardware.PhysicalCores(),devices,vram);
}
public long InspectModel(string path)=>InsightMemoryPolicy.InspectModel(path);
public Task<string> ReadHelpAsync(string executable,CancellationToken token)=>ProbeServerAsync(executable,"--help",token);
// Accounting-independent: an AI session in this host's other product counts.
public IDisposable AcquireAiLock(){var runtimeLock=new InsightAiRuntimeLock();runtimeLock.Acquire();return runtimeLock;}
private static Task<string> ProbeServerAsync(string executable,string argument,CancellationToken token)
{
// Empty, relative, missing and UNC paths (either slash form) are refused before any process
// starts.
if(string.IsNullOrWhiteSpace(executable)||!Path.IsPathFullyQualified(executable)||!File.Exists(executable)||
executable.StartsWith(@"\\",StringComparison.Ordinal)||executable.StartsWith("//",StringComparison.Ordinal))
throw new InvalidOperationException("Select an absolute approved local llama-server executable.");
// Each probe is bounded to five seconds.
return InsightHardware.BoundedProbeAsync(executable,[argument],TimeSpan.FromSeconds(5),true,token);
}}
/// <summary>
/// Mutual exclusion of local AI across the EMDS host family. ArcGIS Pro and QGIS
/// can load the same desktop memory budget in one session, and their reservation
/// ledgers cannot see each other; one lock file in the shared per-user data directory
/// admits one AI session host-wide. The main-lane admission then evaluates with that
/// session's own memory, so its launch defers on genuine pressure rather than
/// unloading the other product. The OS releases the lock when the process ends by
/// any means, including a crash.
/// </summary>
public sealed class InsightAiRuntimeLock:IDisposable
{
/// <summary>The shared lock file name inside the per-user EMDS data directory.</summary>
public const string FileName="ai-runtime.lock";
/// <summary>The host product name reported in the holder identification.</summary>
public const string ArcGisProduct="ArcGIS Pro";
// One byte at offset zero of the open file serves as the lock;
// the bytes after it are a text payload identifying the holding product.
// The unlock uses exactly the same range (offset 0, length 1).
private FileStream? _file;
// Within one process a second instance must not piggyback on the held lock,
// so the process-wide flag is the check.
private static readonly object ProcessGate=new();
private static bool _processHeld;
public InsightAiRuntimeLock(string? path=null,string product=ArcGisProduct){Path=path??DefaultPath();Product=product;}
public string Path{get;}
/// <summary>The <see cref="ArcGisProduct"/>-shaped identification of the lock holder.</summary>
public string Product{get;}
public static string DefaultPath()
{
// Per USER, not per product: the mutual exclusion must span the host family,
// and the Roaming application data differs between ArcGIS Pro and QGIS.
var local=Environment.GetEnvironmentVariable("LOCALAPPDATA");
// The environment variable wins; the special folder is only the fallback when it is unset or
// blank.
if(string.IsNullOrWhiteSpace(local))local=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
if(string.IsNullOrWhiteSpace(local))throw new InvalidOperationException("LOCALAPPDATA is unavailable for the local AI lock.");
return System.IO.Path.Combine(local,"EMDS","Insight",FileName);
}
public void Acquire()
{
// A second Acquire on the instance that already holds the lock returns without locking again.
if(_file!=null)return;
lock(ProcessGate)
{
// A different instance in this process is refused here, before the file is opened.
if(_processHeld)throw new InvalidOperationException("Local AI is already running in this "+Product+" session.");
FileStream? created=null;
try
{
Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
// Other processes may open the file to read the holder identification; exclusion rests on the byte
// lock, not on the share mode.
created=new(Path,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite|FileShare.Delete);
}
catch(Exception ex) when(ex is IOException or UnauthorizedAccessException)
{
created?.Dispose();
throw new InvalidOperationException("Cannot open the local AI lock file; check local file permissions.",ex);
}
// Lock throws IOException while another process holds byte 0; the handle is closed and the message
// names that holder.
try{created.Lock(0,1);}
catch(IOException ex){created.Dispose();throw new InvalidOperationException("Local AI is in use by "+DescribeLockHolder(Path)+". Close its AI explanation or wait for it to unload, then retry.",ex);}
// The holder identification starts at offset 1, after a one-byte pad,
// so it never sits under the byte lock.
try
{
// The leading space is the one-byte pad, giving for example " {"product":"ArcGIS
// Pro","pid":1234}".
var payload=Encoding.UTF8.GetBytes(" "+JsonSerializer.Serialize(new{product=Product,pid=Environment.ProcessId}));
// SetLength trims any longer identification left by an earlier holder.
created.Position=0;created.Write(payload);created.SetLength(payload.Length);created.Flush();
}
catch(IOException){}
// Both are set only after the lock succeeded, so a failed Acquire leaves the process free.
_file=created;_processHeld=true;
}
}
// Release also trims the file to its one-byte pad, clearing the holder identification.
public void Release(){lock(ProcessGate){var file=_file;if(file==null)return;_file=null;try{try{file.SetLength(1);file.Flush();}catch(IOException){}file.Unlock(0,1);}finally{file.Dispose();_processHeld=false;}}}
public void Dispose()=>Release();
/// <summary>
/// Reads at most 4096 bytes; an empty product or any read or parse failure yields the generic
/// description.
/// </summary>
public static string DescribeLockHolder(string path){try{using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);file.Position=1;var raw=new byte[4096];var count=file.Read(raw,0,raw.Length);using var doc=JsonDocument.Parse(raw.AsMemory(0,count));var product=doc.RootElement.GetProperty("product").GetString();var pid=doc.RootElement.GetProperty("pid").GetInt64();if(!string.IsNullOrWhiteSpace(product))return product+" (process "+pid+")";}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException){}return"another EMDS program (ArcGIS Pro or QGIS)";}
}
/// <summary>Local AI is already running, or another EMDS AI session already holds the host; retry after it unloads.</summary>
public sealed class InsightAdmissionRefusedException:InvalidOperationException{public InsightAdmissionRefusedException(string code,string message):base(message){Code=code;}public string Code{get;}}
