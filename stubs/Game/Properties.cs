// Stand-in assembly attributes: the game's IL is optimized (Game.csproj), but the JIT is told not to
// optimize, so small patched methods are never inlined past their patches.
using System.Diagnostics;

[assembly: Debuggable(DebuggableAttribute.DebuggingModes.Default | DebuggableAttribute.DebuggingModes.DisableOptimizations)]
