using ReactiveUI;

namespace WelbeFen.ViewModels;

/// <summary>
/// Базовая модель представления на ReactiveUI.
/// </summary>
public class ViewModelBase : ReactiveObject
{
}
