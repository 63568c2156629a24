using System;

using Ixritix.Distribution;
using Ixritix.Launcher;

namespace Ixritix.Launcher.ViewModels;

/// <summary>
/// One pilot the player names.
/// </summary>
public sealed class PilotViewModel : ViewModelBase
{
    private string name = "";

    /// <summary>
    /// The name is stored as given, so a null here is kept until the setter replaces it with an
    /// empty string.
    /// </summary>
    public PilotViewModel(int slot, string name = "")
    {
        this.name = name;
        Slot = slot;
    }

    /// <summary>The pilot's number.</summary>
    public int Slot { get; }

    public string Name
    {
        get => name;
        set
        {
            // A null is stored as empty, so the derived checks below can always call Trim and
            // Length.
            if (Set(ref name, value ?? ""))
            {
                // What is shown describes this name, never a past one.
                Raise(nameof(Refusal), nameof(HasRefusal), nameof(IsValid),
                      nameof(IsEmpty), nameof(ShowsRefusal));
            }
        }
    }

    /// <summary>Why the name is refused; empty when it is fine.</summary>
    public string Refusal => GameStart.PilotNameProblem(Name) ?? "";

    public bool HasRefusal => Refusal.Length > 0;

    /// <summary>
    /// An empty name counts as valid only if the rule returns null or empty for it.
    /// </summary>
    public bool IsValid => !HasRefusal;

    /// <summary>Nothing typed yet, or only blanks.</summary>
    public bool IsEmpty => Name.Trim().Length == 0;

    /// <summary>Refused and typed into, so there is something true to say.</summary>
    public bool ShowsRefusal => HasRefusal && !IsEmpty;
}
