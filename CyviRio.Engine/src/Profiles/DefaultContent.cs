namespace CyviRio.Engine.Profiles;

/// <summary>
/// Le contenu de premier lancement : le profil par défaut et le profil Rocket League, activé par
/// son jeu, avec ses macros modèles construites sur les touches du joueur.
/// </summary>
internal static class DefaultContent
{
    public const string DefaultProfileId = "default";
    public const string RocketLeagueProfileId = "rocket-league";
    public const string WallDashLeft = "tpl-walldash-left";
    public const string WallDashRight = "tpl-walldash-right";
    public const string DoubleJump = "tpl-double-jump";
    /// <summary>Les anciens modèles « wall dash arrière », retirés de la bibliothèque s'ils ne servent plus.</summary>
    private static readonly string[] Retired = ["tpl-walldash-back-left", "tpl-walldash-back-right"];
    private static readonly string[] WallDashes = [WallDashLeft, WallDashRight, .. Retired];

    /// <summary>Minutage actuel du wall dash : rotation tenue, deux sauts brefs.</summary>
    private static readonly SegmentModel[] RollTiming = [new(0, 140)];
    private static readonly SegmentModel[] JumpTiming = [new(0, 30), new(80, 110)];

    public static ProfileModel CreateDefaultProfile() => new()
    {
        Id = DefaultProfileId,
        Name = "Par défaut",
        IsDefault = true,
        FormatVersion = ProfileModel.CurrentFormat,
    };

    public static ProfileModel CreateRocketLeagueProfile(RlKeysModel? rlKeys)
    {
        var keys = rlKeys ?? new RlKeysModel();
        MacroModel Macro(string id, string name, params (string Output, SegmentModel[] Segments)[] tracks) => new()
        {
            Id = id,
            Name = name,
            Color = "#3D8BFF",
            Folder = "Rocket League",
            Tracks = tracks.Select(t => new TrackModel { Output = t.Output, Segments = [.. t.Segments] }).ToList(),
        };
        BindingModel Bind(string input, string macroId) =>
            new() { Input = input, Action = new ActionModel { Kind = "macro", MacroId = macroId } };
        return new ProfileModel
        {
            Id = RocketLeagueProfileId,
            Name = "Rocket League",
            Games = ["RocketLeague.exe"],
            Bindings = [Bind("mouse:X1", WallDashLeft), Bind("mouse:X2", WallDashRight)],
            Macros =
            [
                Macro(WallDashLeft, "Wall dash gauche", (keys.Jump, JumpTiming), (keys.RollLeft, RollTiming)),
                Macro(WallDashRight, "Wall dash droite", (keys.Jump, JumpTiming), (keys.RollRight, RollTiming)),
                Macro(DoubleJump, "Double saut", (keys.Jump, new SegmentModel[] { new(0, 40), new(90, 130) })),
            ],
            MacroFolders = ["Rocket League"],
            FormatVersion = ProfileModel.CurrentFormat,
        };
    }

    public static bool IsRetiredTemplate(string macroId) => Retired.Contains(WallDashTemplate(macroId));

    /// <summary>
    /// Le modèle de wall dash dont l'id est une copie (l'id du modèle, suivi ou non de « -… »), ou null.
    /// </summary>
    public static string? WallDashTemplate(string macroId) =>
        macroId is null ? null
        : WallDashes.FirstOrDefault(t => macroId == t || macroId.StartsWith(t + "-", StringComparison.Ordinal));

    /// <summary>
    /// 0 quand le minutage de la macro est celui du modèle actuel (saut puis rotation), -1 sinon :
    /// une copie retouchée par le joueur n'est pas une version connue.
    /// </summary>
    public static int WallDashVersion(MacroModel m) =>
        m.Tracks.Count == 2
        && m.Tracks[0].Segments.SequenceEqual(JumpTiming)
        && m.Tracks[1].Segments.SequenceEqual(RollTiming) ? 0 : -1;
}
