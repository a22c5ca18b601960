using CyviRio.Engine.Input;
using CyviRio.Engine.Profiles;

namespace CyviRio.Engine.Runtime;

/// <summary>L'overlay : ses trames, son raccourci et ses options.</summary>
public sealed partial class EngineHost
{
    private PadKind _overlayPad;

    /// <summary>L'overlay est affiché : les entrées sont échantillonnées pour lui comme pour le testeur de manette.</summary>
    public bool OverlayShown { get; set; }

    /// <summary>Une trame pour l'overlay, tant qu'il est affiché : la manette montrée et les bits des touches.</summary>
    public event Action<PadSnapshot, ulong[]>? OverlayFrame;

    /// <summary>Le raccourci de l'overlay a été pressé (fil des hooks).</summary>
    public event Action? OverlayHotkey;

    /// <summary>Ce que l'overlay montre : les réglages, et la famille de la manette montrée quand le type est « auto ».</summary>
    public OverlayOptions OverlayOptions
    {
        get
        {
            lock (_sync)
            {
                var s = _settings;
                bool auto = s.PadStyle == "auto";
                return new OverlayOptions(s.OverlayMode, s.OverlayPosition?.X ?? SettingsStore.OverlayPositionDefault.X,
                    s.OverlayPosition?.Y ?? SettingsStore.OverlayPositionDefault.Y, s.OverlaySize, s.OverlayOpacity, s.Accent,
                    s.Deadzone, s.Language == "en")
                {
                    AccentStrong = s.AccentStrong,
                    Stick = s.OverlayStick,
                    SimpleSticks = s.OverlaySimpleSticks,
                    Style = s.OverlayStyle,
                    StickDeadzone = s.OverlayDeadzone,
                    DodgeDeadzone = s.OverlayDodgeDeadzone,
                    Advanced = s.OverlayAdvanced,
                    PlayStation = s.PadStyle == "playstation" || auto && _overlayPad == PadKind.PlayStation,
                    Nintendo = auto && _overlayPad == PadKind.Switch,
                };
            }
        }
    }

    /// <summary>Une trame échantillonnée, remise à l'overlay s'il est affiché, avec la famille de sa manette.</summary>
    internal void ShowOnOverlay(InputFrame frame, PadKind kind)
    {
        if (!OverlayShown) return;
        _overlayPad = kind;
        OverlayFrame?.Invoke(new PadSnapshot(frame.Slot >= 0, frame.Buttons, frame.Lt, frame.Rt, frame.Lx, frame.Ly, frame.Rx, frame.Ry),
            frame.Keys);
    }

    /// <summary>Le raccourci de l'overlay, tel que le routeur l'annonce.</summary>
    internal void OnOverlayHotkey() => OverlayHotkey?.Invoke();
}
