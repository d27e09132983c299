/*
 * Builds the application shell with MudBlazor: the theme, popover, dialog and snackbar providers,
 * then a layout with an app bar, a docked drawer holding NavMenu, and a main area that shows the
 * routed page Body. The app bar switch shows the inverse of the shared
 * IServicesState.IsServicePaused and writes changes through IDataLakeService.SetServiceState.
 * OnInitializedAsync subscribes to ServicesState.PropertyChanged and re-renders on each change, so
 * the switch and its label follow a pause state changed by any code. _drawerOpen is changed by the
 * menu button and by the drawer's own OpenChanged callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using jalmevio.Data;
using MudBlazor;
using MudBlazor.Utilities;

namespace jalmevio.Components.Layout
{
    public class MainLayout : LayoutComponentBase
    {
        [Inject]
        private IStringLocalizer<Main> L { get; set; } = default!;

        [Inject]
        private IDataLakeService DataLakeService { get; set; } = default!;

        [Inject]
        private IServicesState ServicesState { get; set; } = default!;

        /// <summary>
        /// The drawer starts open; DrawerToggle and OpenChanged are the only places that change
        /// this flag.
        /// </summary>
        private bool _drawerOpen = true;


        MudTheme MyCustomTheme;

        public MainLayout()
        {

            // Only the light palette is overridden: Primary and AppbarBackground share one color,
            // and Secondary and Success share another.
            MyCustomTheme = new MudTheme()
            {
                PaletteLight = new PaletteLight()
                {
                    Primary = new MudColor(121, 161, 208, 255),
                    Secondary =new MudColor(123, 174, 175, 255),
                    AppbarBackground = new MudColor(121, 161, 208, 255),
                    Success = new MudColor(123, 174, 175, 255),
                }
            };

        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // These providers are rendered once at layout level so that MudBlazor popovers,
            // dialogs and snackbars opened from any page have a host to render into.
            builder.OpenComponent<MudThemeProvider>(0);
            builder.AddComponentParameter(1, "Theme", MyCustomTheme);
            builder.CloseComponent();
            builder.AddMarkupContent(2, "\r\n");
            builder.OpenComponent<MudPopoverProvider>(3);
            builder.CloseComponent();
            builder.AddMarkupContent(4, "\r\n");
            builder.OpenComponent<MudDialogProvider>(5);
            builder.CloseComponent();
            builder.AddMarkupContent(6, "\r\n");
            builder.OpenComponent<MudSnackbarProvider>(7);
            builder.CloseComponent();
            builder.AddMarkupContent(8, "\r\n\r\n");

            builder.OpenComponent<MudLayout>(9);
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(layout =>
            {
                layout.OpenComponent<MudAppBar>(11);
                layout.AddAttribute(12, "ChildContent", (RenderFragment)(appBar =>
                {
                    appBar.OpenComponent<MudIconButton>(13);
                    appBar.AddComponentParameter(14, "Icon", Icons.Material.Filled.Menu);
                    appBar.AddComponentParameter(15, "Color", Color.Inherit);
                    appBar.AddComponentParameter(16, "Edge", Edge.Start);
                    // The EventCallback targets this component, so the layout re-renders after
                    // DrawerToggle flips the flag.
                    appBar.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DrawerToggle));
                    appBar.CloseComponent();
                    appBar.AddMarkupContent(18, "\r\n        ");

                    appBar.OpenComponent<MudImage>(19);
                    appBar.AddComponentParameter(20, "Class", "ml-2 logo-background");
                    appBar.AddComponentParameter(21, "Src", "logo.png");
                    appBar.AddComponentParameter(22, "Alt", "Logo");
                    appBar.AddComponentParameter(23, "Height", 50);
                    appBar.CloseComponent();
                    appBar.AddMarkupContent(24, "\r\n        ");

                    appBar.OpenComponent<MudSpacer>(25);
                    appBar.CloseComponent();
                    appBar.AddMarkupContent(26, "\r\n        ");

                    appBar.OpenComponent<MudText>(27);
                    appBar.AddComponentParameter(28, "Typo", Typo.h6);
                    appBar.AddComponentParameter(29, "Class", "ml-2");
                    appBar.AddComponentParameter(30, "Color", Color.Inherit);
                    appBar.AddAttribute(31, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(32, "Datalake Loader");
                    }));
                    appBar.CloseComponent();
                    appBar.AddMarkupContent(33, "\r\n        ");

                    appBar.OpenComponent<MudSpacer>(34);
                    appBar.CloseComponent();
                    appBar.AddMarkupContent(35, "\r\n        ");

                    appBar.OpenComponent<MudSwitch<bool>>(36);
                    // The switch means "running", so it is bound to the negated pause flag; for
                    // example, IsServicePaused = true shows the switch off with the label "Paused
                    // ...".
                    appBar.AddComponentParameter(37, "Value", !ServicesState.IsServicePaused);
                    // ControlProcessing receives the new switch value; the displayed value only
                    // changes once ServicesState raises PropertyChanged.
                    appBar.AddComponentParameter(38, "ValueChanged", EventCallback.Factory.Create<bool>(this, ControlProcessing));
                    appBar.AddComponentParameter(39, "Color", Color.Inherit);
                    appBar.AddComponentParameter(40, "Label", IsPausedLabel);
                    appBar.CloseComponent();
                }));
                layout.CloseComponent();
                layout.AddMarkupContent(41, "\r\n    ");

                layout.OpenComponent<MudDrawer>(42);
                layout.AddComponentParameter(43, "ClipMode", DrawerClipMode.Docked);
                layout.AddComponentParameter(44, "Open", _drawerOpen);
                // Two-way binding for Open: when the drawer closes itself, the new value is stored
                // so the next render passes it back.
                layout.AddComponentParameter(45, "OpenChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
                {
                    _drawerOpen = value;
                }));
                layout.AddAttribute(46, "ChildContent", (RenderFragment)(drawer =>
                {
                    drawer.OpenComponent<NavMenu>(47);
                    drawer.CloseComponent();
                }));
                layout.CloseComponent();
                layout.AddMarkupContent(48, "\r\n    ");

                layout.OpenComponent<MudMainContent>(49);
                layout.AddAttribute(50, "ChildContent", (RenderFragment)(main =>
                {
                    main.OpenComponent<MudContainer>(51);
                    main.AddComponentParameter(52, "MaxWidth", MaxWidth.Large);
                    main.AddAttribute(53, "ChildContent", (RenderFragment)(container =>
                    {
                        // Body is the content of the current routed page, placed inside a
                        // container with a large maximum width.
                        container.AddContent(54, Body);
                    }));
                    main.CloseComponent();
                }));
                layout.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override Task OnInitializedAsync()
        {
            // PropertyChanged may be raised outside the renderer's context, so StateHasChanged is
            // dispatched through InvokeAsync, and the returned task is deliberately discarded.
            ServicesState.PropertyChanged += (s, e) =>
            {
                _ = InvokeAsync(StateHasChanged);
            };

            return base.OnInitializedAsync();
        }

        private void DrawerToggle()
        {
            _drawerOpen = !_drawerOpen;
        }

        private async Task ControlProcessing(bool run)
        {
            // The first argument is the pause flag, so turning the switch on (run = true) passes
            // false and turning it off passes true.
            await DataLakeService.SetServiceState(!run, true);
        }

        /// <summary>
        /// The text comes from the localizer keys "Paused" or "Running" with " ..." appended, and
        /// it follows the same flag as the switch value.
        /// </summary>
        private string IsPausedLabel
        {
            get
            {
                if (ServicesState.IsServicePaused)
                { return $"{L["Paused"]} ..."; }
                else
                { return $"{L["Running"]} ..."; }
            }
        }

    }
}
