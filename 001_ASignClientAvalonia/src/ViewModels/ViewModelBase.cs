/*
 * Empty base type giving view models ReactiveUI's change notification.
 */
using ReactiveUI;

namespace ASignClientAvalonia.ViewModels
{
    public class ViewModelBase : ReactiveObject
    {
    }
}
