using CyviRio.Engine.Input;
using CyviRio.Engine.Output;

namespace CyviRio.Engine.Core;

/// <summary>
/// Les sorties tenues, comptées par code : plusieurs liaisons ou macros peuvent tenir la même
/// sortie, seul le premier appui et le dernier relâchement partent vers le puits. Une molette
/// n'est jamais tenue : chaque appui est un cran, le relâchement ne fait rien. Sans puits
/// (injection coupée), rien ne part mais le compte est tenu. Fil du cœur seulement.
/// </summary>
internal sealed class OutputState(IOutputSink? sink) {
  private readonly int[] _holders = new int[InputIds.CodeCount];

  /// <summary>
  /// La sortie est enfoncée par l'utilisateur lui-même (InputRouter.IsHeldByUser) ; posé par
  /// l'hôte, absent il ne compte pas.
  /// </summary>
  public Func<int, bool>? HeldByUser { get; set; }

  public void Down(int output) {
    if (InputIds.IsWheel(output) || _holders[output]++ == 0) {
      sink?.Down(output);
    }
  }

  public void Up(int output) {
    if (!InputIds.IsWheel(output) && _holders[output] > 0 && --_holders[output] == 0) {
      sink?.Up(output);
    }
  }

  /// <summary>Renvoie un appui tant que la sortie est vue enfoncée (répétition ou retour après Lift).</summary>
  public void Repeat(int output) {
    if (InputIds.IsWheel(output) || SeenDown(output)) {
      sink?.Down(output);
    }
  }

  /// <summary>Enfoncée pour quelqu'un : une liaison, une macro ou l'utilisateur.</summary>
  public bool SeenDown(int output) => _holders[output] > 0 || HeldByUser?.Invoke(output) == true;

  /// <summary>Relâche vraiment sans retirer ceux qui la tiennent.</summary>
  public void Lift(int output) => sink?.Up(output);

  /// <summary>Ajoute un porteur et renvoie un vrai appui, même si elle était déjà tenue.</summary>
  public void DownFresh(int output) {
    _holders[output]++;
    sink?.Down(output);
  }
}
