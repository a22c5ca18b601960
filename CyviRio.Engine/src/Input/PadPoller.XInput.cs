using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

// La lecture des emplacements XInput, et les batteries que le fil des sondes relève.
internal sealed partial class PadPoller
{
    /// <summary>
    /// Lit l'emplacement XInput <paramref name="index"/>. Une manette qui arrive prend un
    /// emplacement du moteur (le sien s'il est libre), une qui part le rend.
    /// </summary>
    /// <returns>Vrai si une manette est arrivée ou partie.</returns>
    private unsafe bool ReadXInput(int index)
    {
        XInput.State state;
        var read = XInput.GetState((uint)index, &state) == XInput.ErrorSuccess;
        var slot = _xinputSlot[index];
        if (!read)
        {
            if (slot < 0)
                return false;
            FreeSlot(slot);
            // Remis à -1 : le fil des sondes guette de nouveau cet emplacement.
            Volatile.Write(ref _xinputSlot[index], -1);
            return true;
        }

        var arrived = slot < 0;
        if (arrived)
        {
            // Les quatre pris par des manettes HID : on réessaie au prochain signe de la sonde.
            slot = _slotTable.Acquire(index);
            if (slot < 0)
                return false;
            _connected[slot] = true;
            _battery[slot] = Volatile.Read(ref _probedBattery[index]) ?? "unknown";
            Volatile.Write(ref _xinputSlot[index], slot);
        }

        _pads[slot] = state.Gamepad;
        _bits[slot] = ComputeBits(in _pads[slot], _bits[slot]);
        return arrived;
    }

    /// <summary>Reporte les batteries relevées par la sonde pour les emplacements XInput du masque.</summary>
    /// <returns>Vrai si l'une d'elles a changé.</returns>
    private bool ApplyProbedBatteries(int mask)
    {
        var changed = false;
        for (var index = 0; index < XInputSlots; index++)
        {
            var slot = _xinputSlot[index];
            if ((mask & (1 << index)) == 0 || slot < 0)
                continue;
            var battery = Volatile.Read(ref _probedBattery[index]) ?? "unknown";
            changed |= battery != _battery[slot];
            _battery[slot] = battery;
        }
        return changed;
    }
}
