using CyviRio.Engine.Runtime;
using static CyviRio.Engine.Native.Hid;

namespace CyviRio.Engine.Input;

// L'abonnement aux arrivées et départs d'interfaces HID.
internal sealed partial class HidPadScanner
{
    /// <summary>
    /// Le gestionnaire de périphériques appelle <see cref="OnDeviceChange"/> avec l'événement
    /// _wake pour contexte. Sans abonnement, _notification reste à 0 et la recherche passe toutes
    /// les 3 secondes.
    /// </summary>
    private unsafe void Register()
    {
        var filter = new CM_NOTIFY_FILTER
        {
            cbSize = (uint)sizeof(CM_NOTIFY_FILTER),
            FilterType = CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE,
            ClassGuid = InterfaceClass,
        };
        nint notification;
        var result = CM_Register_Notification(&filter, _wake.SafeWaitHandle.DangerousGetHandle(), &OnDeviceChange, &notification);
        if (result == 0)
            _notification = notification;
        else
            EngineLog.Warn($"Notices des manettes HID refusées (erreur {result}) : recherche toutes les 3 secondes.");
    }
}
