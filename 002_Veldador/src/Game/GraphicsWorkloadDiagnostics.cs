using System;
using System.Diagnostics;

namespace Veldador.Game {
/// What one performance run measures beside its frame times: the Frame Timing Manager means and
/// the movement-input breakdown, whose NPC update time NpcScope collects from TownNpcs.Update.
/// Finish reports both and ends the run; Dispose may follow any number of times.
public sealed class GraphicsWorkloadDiagnostics : IDisposable {
  private static GraphicsWorkloadDiagnostics active;
  private readonly GraphicsGpuTimings gpu = new GraphicsGpuTimings();
  private readonly GraphicsInputDiagnostics input = new GraphicsInputDiagnostics();
  /// <summary>Running total of Stopwatch ticks spent inside NPC scopes.</summary>
  private long npcTicks;
  private bool disposed;
  public GraphicsWorkloadDiagnostics() { active = this; }
  /// A disabled scope, or one opened with no run active, records nothing.
  public readonly struct NpcScope : IDisposable {
    private readonly GraphicsWorkloadDiagnostics owner; private readonly long started;
    public NpcScope(bool enabled) { owner = enabled ? active : null; started = owner == null ? 0 : Stopwatch.GetTimestamp(); }
    public void Dispose() { if (owner != null && !owner.disposed) owner.npcTicks += Stopwatch.GetTimestamp() - started; }
  }
  public void Sample() { gpu.Sample(); input.Sample(npcTicks); }
  /// Starts with a line break, so it can be appended to a frame-time summary.
  public string Finish() { string report = "\n" + gpu.Report() + input.Report(); Dispose(); return report; }
  public void Dispose() {
    if (disposed) return; disposed = true; input.Dispose();
    if (active == this) active = null;
  }
}
}
