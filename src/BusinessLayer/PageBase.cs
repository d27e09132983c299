using Microsoft.AspNetCore.Components;
using System.ComponentModel;

namespace jalmevio.Components.Generic
{
    public class PageBase<T> : ComponentBase, IDisposable where T : ViewModelBase
    {
        private T? _ViewModel = null;

        [Parameter]
        [Inject]
        public virtual T? ViewModel
        {
            get
            {
                if (_ViewModel == null)
                    throw new NullReferenceException();
                return _ViewModel;
            }
            set
            {
                if (_ViewModel != value)
                {
                    if (_ViewModel != null)
                        _ViewModel.PropertyChanged -= OnPropertyChangedHandler;

                    _ViewModel = value;

                    if (_ViewModel != null)
                        _ViewModel.PropertyChanged += OnPropertyChangedHandler;
                }
            }
        }
        protected override async Task OnInitializedAsync()
        {
            if (_ViewModel != null)
                await _ViewModel.OnInitializedAsync();

            await base.OnInitializedAsync();
        }

        protected override async Task OnParametersSetAsync()
        {
            if (_ViewModel != null)
                await _ViewModel.OnParametersSetAsync();

            await base.OnParametersSetAsync();
        }

        protected void OnPropertyChangedHandler(object? sender, PropertyChangedEventArgs e)
        {
            InvokeAsync(() => StateHasChanged());
        }


        public virtual void Dispose()
        {
            if (_ViewModel != null)
            {
                _ViewModel.PropertyChanged -= OnPropertyChangedHandler;
                _ViewModel.Dispose();
            }
        }
    }
}
