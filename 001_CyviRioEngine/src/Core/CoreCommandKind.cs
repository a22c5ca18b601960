namespace CyviRio.Engine.Core;

/// <summary>Nature d'une entrée de la file du cœur.</summary>
internal enum CoreCommandKind { Press, Release, Repeat, StopAll }
