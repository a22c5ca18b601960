namespace CyviRio.Engine.Core;

/// <summary>
/// Nature d'une entrée de la file du cœur. TestMacro lance un essai : Payload porte la
/// CompiledMacro, RunId l'identifiant que l'hôte donne à la lecture (0 : le cœur en choisit un).
/// </summary>
internal enum CoreCommandKind { Press, Release, Repeat, StopAll, TestMacro }
