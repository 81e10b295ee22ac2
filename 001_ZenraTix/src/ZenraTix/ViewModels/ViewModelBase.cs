using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenraTix.ViewModels;

public partial class ViewModelBase : ObservableObject
{
    protected bool SetAndRaise<T>(ref T field, T value, [CallerMemberName] string? propertyName = null) =>
        SetProperty(ref field, value, propertyName);
}
