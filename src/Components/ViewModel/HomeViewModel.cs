/*
 * Exposes the shared service-state object to a view and lets the view flip its paused flag through
 * the data lake service. Every property change on the shared state is re-raised as a change of
 * ServicesState, so bindings to that property refresh.
 */
using jalmevio.Components.Generic;
using jalmevio.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;
using System;
using System.Threading.Tasks;

namespace jalmevio.Components.ViewModel
{
    public class HomeViewModel : ViewModelBase
    {
        #region Private
        private readonly IDataLakeService _DataLakeService;
        #endregion
        #region Public
        public IServicesState ServicesState { get; }
        #endregion
        #region Methods
        public HomeViewModel(IServicesState servicesState, IDataLakeService dataLakeService)
        {
            ServicesState = servicesState;
            _DataLakeService = dataLakeService;
            servicesState.PropertyChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(ServicesState));
            };
        }

        public async Task ToggleServicePause()
        {
            // Passes the negation of the paused flag as read at call time, so each call asks for
            // the opposite of the current state.
            await _DataLakeService.SetServiceState(!ServicesState.IsServicePaused, true);
        }
        #endregion
    }
}
