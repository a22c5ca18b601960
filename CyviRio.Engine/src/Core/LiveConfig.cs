using CyviRio.Engine.Input;
using CyviRio.Engine.Macros;
using CyviRio.Engine.Output;
using CyviRio.Engine.Profiles;

namespace CyviRio.Engine.Core;

/// <summary>
/// Les liaisons actives, figées : le routeur et le poller lisent les tables, chaque Press porte
/// l'instantané en vigueur à l'appui. On en bâtit un neuf à chaque changement de profil.
/// </summary>
internal sealed class LiveConfig {
  public static readonly LiveConfig Empty = new();

  /// <summary>Touches 0..511 liées.</summary>
  public bool[] KeyBound { get; } = new bool[InputIds.KeyCount];
  /// <summary>Boutons de souris 0..4 liés.</summary>
  public bool[] MouseBound { get; } = new bool[InputIds.MouseButtonCount];
  /// <summary>Par code : l'entrée atteint aussi le système (BindingModel.PassThrough).</summary>
  public bool[] Pass { get; } = new bool[InputIds.CodeCount];
  /// <summary>Par code : le runtime de la liaison, null si l'entrée est libre.</summary>
  public BindingRuntime?[] ByInput { get; } = new BindingRuntime?[InputIds.CodeCount];
  public bool HasPadBindings { get; private set; }

  /// <summary>
  /// Une liaison par entrée, la première gagne. Une action vide, inconnue ou dont la macro manque
  /// donne un DisabledRuntime : l'entrée reste prise, sans effet.
  /// </summary>
  public static LiveConfig Build(ProfileModel profile, MacrosFileModel? library) {
    var config = new LiveConfig();
    var macros = new Dictionary<string, CompiledMacro?>(StringComparer.Ordinal);
    CompiledMacro? MacroOf(string? id) {
      if (id is null) {
        return null;
      }

      if (!macros.TryGetValue(id, out var compiled)) {
        var model = library?.Macros.Find(m => m?.Id == id);
        macros[id] = compiled = model is null ? null : MacroCompiler.Compile(model);
      }

      return compiled;
    }

    foreach (var binding in profile.Bindings ?? []) {
      if (binding is null || !InputIds.TryParse(binding.Input, out var input) || !InputIds.IsTrigger(input)
          || config.ByInput[input] is not null) {
        continue;
      }

      config.ByInput[input] = RuntimeFor(input, binding.Action ?? new ActionModel(), MacroOf);
      config.Pass[input] = binding.IsPassThrough;
      if (InputIds.IsKey(input)) {
        config.KeyBound[input] = true;
      } else if (InputIds.IsMouseButton(input)) {
        config.MouseBound[input - InputIds.MouseBase] = true;
      } else {
        config.HasPadBindings = true;
      }
    }

    return config;
  }

  private static BindingRuntime RuntimeFor(int input, ActionModel action, Func<string?, CompiledMacro?> macroOf) {
    switch (action.Kind?.Trim().ToLowerInvariant()) {
      case "key" or "mouse" when OutputOf(action.Output) is var output and >= 0:
        return new OutputRuntime(input, output);
      case "keys":
        var outputs = (action.Outputs ?? []).Select(OutputOf).Where(o => o >= 0).Distinct().ToArray();
        if (outputs.Length > 0) {
          return new HeldOutputsRuntime(input, outputs, OutputOf(action.Jump));
        }

        break;
      case "text":
        return new TextRuntime(input, Typer.Build(action.Text ?? "", action.Enter == true));
      case "macro" when macroOf(action.MacroId?.Trim()) is { IsEmpty: false } macro:
        var mode = Enum.TryParse<TriggerMode>(action.Trigger, true, out var m) ? m : TriggerMode.Once;
        return new MacroRuntime(input, macro, mode, action.RepeatMs ?? 0, action.ReleaseCancels == true);
    }

    return new DisabledRuntime(input);
  }

  private static int OutputOf(string? id) => InputIds.TryParse(id, out var code) && InputIds.IsOutput(code) ? code : -1;
}
