using CyviRio.Engine.Input;
using CyviRio.Engine.Profiles;

namespace CyviRio.Engine.Runtime;

/// <summary>L'overlay : ses trames et ses options.</summary>
public sealed partial class EngineHost
{
    private volatile bool _overlayShown;
    private PadKind _overlayPad;

    /// <summary>L'overlay est affiché : les entrées sont échantillonnées pour lui comme pour le testeur de manette.</summary>
    public bool OverlayShown
    {
        get => _overlayShown;
        set { _overlayShown = value; Sample(); }
    }

    /// <summary>Une trame pour l'overlay, tant qu'il est affiché : la manette montrée et les bits des touches.</summary>
    public event Action<PadSnapshot, ulong[]>? OverlayFrame;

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

    /// <summary>Le lecteur échantillonne tant que l'interface ou l'overlay se montre.</summary>
    private void Sample() => _poller.UiOpen = _uiOpen || _overlayShown;

    /// <summary>Une trame échantillonnée, remise à l'overlay s'il est affiché avec la famille de sa manette.</summary>
    private void ShowOnOverlay(InputFrame frame)
    {
        if (!_overlayShown) return;
        if (frame.Slot >= 0) _overlayPad = _poller.GetPads()[frame.Slot].Kind;
        OverlayFrame?.Invoke(new PadSnapshot(frame.Slot >= 0, frame.Buttons, frame.Lt, frame.Rt, frame.Lx, frame.Ly, frame.Rx, frame.Ry),
            frame.Keys);
    }
}
