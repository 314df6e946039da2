namespace Emds.Core.Insight;
/// <summary>One admissible model: its profile id, absolute path, GGUF size, and admissible batch.</summary>
public sealed record class InsightModelCandidate(string Profile,string Path,long SizeBytes,int Batch);
/// <summary>
/// One admitted inference launch. The estimate and its inputs are kept separate so the
/// displayed memory need carries every term the launcher guards, and so a device
/// placement keeps host headroom and a separately observed dedicated-memory estimate.
/// </summary>
public sealed record class InsightLaunchPlan(string Tier,string ModelProfile,string ModelPath,string Purpose,int Context,int Batch,int Threads,long EstimatedBytes,long RamReserve,long HostBytes,string VramClass,string Device,int Ngl,long VramReserve,string FallbackReason)
{
/// <summary>
/// Outside the positional constructor, so a plan built without an initializer keeps false here.
/// </summary>
public bool PartialOffload{get;init;}
/// <summary>
/// Likewise defaults to 0 unless set by initializer.
/// </summary>
public long GpuFitTarget{get;init;}
}
