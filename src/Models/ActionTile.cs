namespace WelbeFen.Models;

/// <summary>
/// Плитка панели управления (блок «Действия»):
/// заголовок, иконка из Avalonia-ресурсов и команда, запускающая действие.
/// </summary>
public class ActionTile
{
    /// <summary>Ключ иконки из ресурсов.</summary>
    public string IconKey { get; init; } = string.Empty;

    /// <summary>Заголовок кнопки — подпись под иконкой.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Команда, которая запускает действие кнопки.</summary>
    public System.Windows.Input.ICommand? Command { get; init; }

    /// <summary>
    /// Not read by any of these types; an empty string is the default when a tile is built without
    /// one.
    /// </summary>
    public string Code { get; init; } = string.Empty;

    /// <summary>Вид кнопки: обычная или опасная.</summary>
    public TileKind Kind { get; init; } = TileKind.Action;

    /// <summary>Обычная кнопка.</summary>
    public bool IsActionTile => Kind == TileKind.Action;

    /// <summary>Опасная кнопка.</summary>
    public bool IsDangerTile => Kind == TileKind.Danger;
}
