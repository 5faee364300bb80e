/*
 * Gives read access to a project folder whose root and path checks come from a guard policy. It
 * provides a breadth-first listing, a filtered list of indexable files, capped text previews and
 * two fixed git read commands. The listing feeds the indexable-file filter. The git calls run as a
 * child process with size-limited output, a timeout and process-tree cleanup on failure.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.IO.Compression;
namespace LanveLin.Core;
public sealed class ProjectWorkspace
{
public ProjectGuardPolicy Guard { get; }
public ProjectWorkspace(string root){Guard=new ProjectGuardPolicy(root);}
public ProjectSnapshot Snapshot(int maxItems=2000){var items=new List<ProjectItem>();var q=new Queue<DirectoryInfo>();q.Enqueue(new DirectoryInfo(Guard.Root));
// Entries are sorted case-insensitively by name so the order is stable. Reparse points are neither
// listed nor followed. ".git" is listed but not descended into. Directories report size 0, and the
// last value records whether a .git directory exists at the root.
while(q.Count>0&&items.Count<Math.Clamp(maxItems,1,10000)){var d=q.Dequeue();foreach(var e in d.EnumerateFileSystemInfos().OrderBy(x=>x.Name,StringComparer.OrdinalIgnoreCase)){if((e.Attributes&FileAttributes.ReparsePoint)!=0)continue;var rel=Path.GetRelativePath(Guard.Root,e.FullName);var isDir=e is DirectoryInfo;items.Add(new ProjectItem(rel,isDir,e is FileInfo f?f.Length:0));if(isDir&&!e.Name.Equals(".git",StringComparison.OrdinalIgnoreCase))q.Enqueue((DirectoryInfo)e);if(items.Count>=maxItems)break;}}return new ProjectSnapshot(Path.GetFileName(Guard.Root),Guard.Root,items,Directory.Exists(Path.Combine(Guard.Root,".git")));}
/// <summary>
/// This asks for four times as many entries so filtering still leaves enough results: 500 gives up
/// to 2000 entries, keeping files of 1 to 2,000,000 bytes with knowledge extensions, then the first
/// 500.
/// </summary>
public IReadOnlyList<string> IndexableFiles(int maxItems=500)=>Snapshot(maxItems*4).Items.Where(x=>!x.IsDirectory&&x.Size>0&&x.Size<=2_000_000&&ProjectGuard.KnowledgeExtensions.Contains(Path.GetExtension(x.RelativePath),StringComparer.OrdinalIgnoreCase)).Select(x=>x.RelativePath).Take(maxItems).ToArray();
/// <summary>
/// A 70,000-character file returns its first 64,000 characters, a newline and "[preview
/// truncated]".
/// </summary>
public string Preview(string relativePath,int maxChars=64_000){var file=ProjectGuard.ValidateRegularFile(Guard.ResolveInside(relativePath,GuardCapability.ReadFiles),2_000_000,PreviewExtensions.ToArray());var text=File.ReadAllText(file.FullName,Encoding.UTF8);return text.Length>maxChars?text[..maxChars]+Environment.NewLine+"[preview truncated]":text;}
private static readonly HashSet<string> PreviewExtensions=new(StringComparer.OrdinalIgnoreCase){".txt",".md",".json",".csv",".cs",".xaml",".xml",".yml",".yaml",".ps1",".bat",".py",".js",".ts"};
private const int MaxGitOutputChars=200000;
private const int MaxGitErrorChars=64000;
private static readonly TimeSpan GitReadTimeout=TimeSpan.FromSeconds(20);
public async Task<string> GitReadAsync(string operation,CancellationToken ct)
{
// Only "status" and "diff-preview" pass, and the latter runs "git diff". ArgumentList passes each
// argument separately without shell parsing, and "-c core.fsmonitor=false" turns off the fsmonitor
// setting for this one call.
if(operation is not("status"or"diff-preview"))throw new InvalidDataException("GIT_OPERATION_BLOCKED");var psi=new ProcessStartInfo{FileName="git",WorkingDirectory=Guard.Root,RedirectStandardOutput=true,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true};psi.ArgumentList.Add("-c");psi.ArgumentList.Add("core.fsmonitor=false");psi.ArgumentList.Add(operation=="diff-preview"?"diff":operation);using var process=new Process{StartInfo=psi};
using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct);
if(!process.Start())throw new InvalidOperationException("GIT_PROCESS_START_FAILED");
try
{
// Both streams are drained at the same time as the process is awaited, so a full pipe cannot stall
// git. The 20-second timeout starts after the readers begin, and a non-zero exit code throws.
var outputTask=ReadBoundedAsync(process.StandardOutput,MaxGitOutputChars,"GIT_OUTPUT_OVERFLOW",linked.Token);var errorTask=ReadBoundedAsync(process.StandardError,MaxGitErrorChars,"GIT_ERROR_OVERFLOW",linked.Token);linked.CancelAfter(GitReadTimeout);var exitTask=process.WaitForExitAsync(linked.Token);await Task.WhenAll(outputTask,errorTask,exitTask);if(process.ExitCode!=0)throw new InvalidOperationException("GIT_READ_FAILED");var output=await outputTask;return output;
}
catch
{
// Any failure, such as a timeout, cancellation or overflow, kills the process tree, waits up to 3
// seconds and then rethrows.
KillProcessTree(process);await WaitForExitBoundedAsync(process);throw;
}
}

private static async Task<string> ReadBoundedAsync(StreamReader reader,int maxChars,string code,CancellationToken ct)
{
var buffer=new char[8192];var value=new StringBuilder();
while(true)
{
// The limit is checked before appending: with 195,000 characters held and an 8192-character chunk,
// the total of 203,192 exceeds 200,000 and the code throws.
var count=await reader.ReadAsync(buffer.AsMemory(0,buffer.Length),ct);if(count==0)return value.ToString();if(value.Length+count>maxChars)throw new InvalidDataException(code);value.Append(buffer,0,count);
}
}
/// <summary>
/// Errors are swallowed here because this runs only as cleanup on the failure path.
/// </summary>
private static void KillProcessTree(Process process){try{if(!process.HasExited)process.Kill(true);}catch{}}
private static async Task WaitForExitBoundedAsync(Process process){try{if(!process.HasExited)await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));}catch{}}
}
