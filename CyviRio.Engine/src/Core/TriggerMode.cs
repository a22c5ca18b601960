namespace CyviRio.Engine.Core;

/// <summary>Déclenchement d'une macro liée : une fois, en boucle tant que c'est tenu, ou bascule.</summary>
internal enum TriggerMode { Once, Repeat, Toggle }
