namespace CyviRio.Engine.Input;

/// <summary>Début de la plage de codes de chaque source, comme dans <see cref="InputIds"/>.</summary>
internal enum InputSource
{
    Key = 0,
    Mouse = InputIds.MouseBase,
    Pad = InputIds.PadBase,
}
