using CyviRio.Engine.Macros;

namespace CyviRio.Engine.Core;

/// <summary>
/// Une lecture de macro : celle d'une liaison (réutilisée d'un appui à l'autre) ou un essai
/// lancé depuis l'éditeur (sans propriétaire, une seule passe). Son état de lecture n'est touché
/// que par EngineCore, sur son fil.
/// </summary>
internal sealed class Job(CompiledMacro macro, MacroRuntime? owner, bool test) {
  public CompiledMacro Macro { get; } = macro;
  public MacroRuntime? Owner { get; } = owner;
  public bool Test { get; } = test;

  /// <summary>Vrai de StartJob jusqu'à la fin ou l'annulation.</summary>
  public bool Active { get; internal set; }

  /// <summary>Mode Repeat : finir sur la passe en cours.</summary>
  public bool StopAfterIteration { get; set; }

  /// <summary>Identifiant de la lecture dans les rapports ; celui d'un essai vient de l'hôte.</summary>
  public long RunId { get; set; }

  // Début de la passe en cours, prochain événement et instant où il est dû (ticks Stopwatch).
  internal long IterationStart;
  internal int Next;
  internal long Due;
  internal readonly bool[] Held = new bool[macro.TrackCodes.Length];
  internal readonly List<MacroRunEvent> Played = [];
}
