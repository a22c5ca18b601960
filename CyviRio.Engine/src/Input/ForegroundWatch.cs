namespace CyviRio.Engine.Input;

/// <summary>
/// suivi de la fenêtre au premier plan, portion testable
/// (données pures, sans conséquence).
/// </summary>
internal sealed class ForegroundWatch
{
    nint _last;
    nint _pending;

    /// <summary>un essai réussi valide la cible courante.</summary>
    public void Seen(nint hwnd)
    {
        _last = hwnd;
        _pending = 0;
    }

    /// <summary>
    /// la fenêtre au premier plan a-t-elle changé ? une nouvelle fenêtre
    /// doit être vue à deux passages consécutifs pour compter.
    /// </summary>
    public bool Missed(nint current)
    {
        // zero, meaning no foreground window, or the known window clears any pending candidate.
        if (current == 0 || current == _last)
        {
            _pending = 0;
            return false;
        }
        if (current != _pending)
        {
            _pending = current; // première apparition : on attend le second passage
            return false;
        }
        // e.g. known A, then B, B: the first B only pends, the second reports a change and makes B
        // known.
        Seen(current); // présente à deux passages consécutifs : on insiste
        return true;
    }
}
