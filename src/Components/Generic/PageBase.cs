/*
 * Base Blazor component that binds a page to a view model, either injected or passed as a
 * parameter. It forwards the initialization and parameter lifecycle calls to the view model before
 * running its own, and re-renders whenever the view model raises PropertyChanged. It also provides
 * helpers that emit MudBlazor text fields and switches into a render tree, and it disposes the
 * view model together with the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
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
                // Reading ViewModel before one is assigned throws, so derived code can rely on it
                // being set.
                if (_ViewModel == null)
                    throw new NullReferenceException();
                return _ViewModel;
            }
            set
            {
                // Assigning a different model moves the PropertyChanged subscription from the old
                // model to the new one, so a replaced model no longer triggers renders; assigning
                // the same instance does nothing.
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
            // InvokeAsync runs StateHasChanged on the renderer's dispatcher, because the event may
            // be raised from another thread.
            InvokeAsync(() => StateHasChanged());
        }


        /// <summary>
        /// Uses the sequence numbers sequence through sequence+3, so callers must not use these
        /// numbers for other frames in the same builder.
        /// </summary>
        protected void AddTextField<TValue>(RenderTreeBuilder builder, int sequence, string label, TValue value, Action<TValue> setValue)
        {
            builder.OpenComponent<MudTextField<TValue>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Label", label);
            builder.AddComponentParameter(sequence + 2, "Value", value);
            builder.AddComponentParameter(sequence + 3, "ValueChanged", EventCallback.Factory.Create<TValue>(this, setValue));
            builder.CloseComponent();
        }

        /// <summary>
        /// Uses sequence through sequence+4 and always sets the colour to Primary.
        /// </summary>
        protected void AddSwitch(RenderTreeBuilder builder, int sequence, string label, bool value, Action<bool> setValue)
        {
            builder.OpenComponent<MudSwitch<bool>>(sequence);
            builder.AddComponentParameter(sequence + 1, "Label", label);
            builder.AddComponentParameter(sequence + 2, "Color", Color.Primary);
            builder.AddComponentParameter(sequence + 3, "Value", value);
            builder.AddComponentParameter(sequence + 4, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
            builder.CloseComponent();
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
