namespace CyviRio.Engine.Input;

/// <summary>Modèle HID reconnu ; None = pas encore identifié.</summary>
internal enum HidModel { None, Generic, DualShock4, DualShock4Adapter, DualSense, DualSenseEdge, SwitchPro }

/// <summary>Famille de manette, pour les noms et les dessins.</summary>
internal enum PadKind { Xbox, PlayStation, Switch, Generic }

/// <summary>Issue du décodage d'un rapport ; Absent = l'adaptateur dit qu'aucune manette n'est branchée.</summary>
internal enum ReportResult { Ignored, State, Absent }

/// <summary>Issue d'une lecture des rapports en attente.</summary>
internal enum HidPollResult { Idle, Data, Failed }

/// <summary>Valeurs brutes des axes et du chapeau d'une manette HID générique.</summary>
internal struct GenericValues
{
    public uint X, Y, Z, Rx, Ry, Rz, Hat, Accelerator, Brake;
}
