/*
 * Observable base view model with empty lifecycle and disposal hooks that PageBase calls, which
 * derived models override as needed.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace jalmevio.Components.Generic
{
    public  class ViewModelBase : ObservableObject
    {
        public virtual Task OnInitializedAsync() { return Task.CompletedTask; }
        public virtual Task OnParametersSetAsync() { return Task.CompletedTask; }
        public virtual void Dispose() { }
    }
}
