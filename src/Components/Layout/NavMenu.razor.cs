/*
 * Renders the drawer's navigation menu with three links, to "/", "/settings" and "/swagger", each
 * showing text looked up through IStringLocalizer<Main>.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace jalmevio.Components.Layout
{
    public class NavMenu : ComponentBase
    {
        [Inject]
        private IStringLocalizer<Main> L { get; set; } = default!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudNavMenu>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(menu =>
            {
                menu.OpenComponent<MudNavLink>(2);
                menu.AddComponentParameter(3, "Href", "/");
                // NavLinkMatch.All makes Home active only on the exact root path; with prefix
                // matching, "/" would match every route and stay highlighted.
                menu.AddComponentParameter(4, "Match", NavLinkMatch.All);
                menu.AddAttribute(5, "ChildContent", (RenderFragment)(link =>
                {
                    link.AddContent(6, L["Home"]);
                }));
                menu.CloseComponent();
                menu.AddMarkupContent(7, "\r\n    ");

                menu.OpenComponent<MudNavLink>(8);
                // With the default prefix match, this link also stays active on any path below
                // /settings.
                menu.AddComponentParameter(9, "Href", "/settings");
                menu.AddAttribute(10, "ChildContent", (RenderFragment)(link =>
                {
                    link.AddContent(11, L["Settings"]);
                }));
                menu.CloseComponent();
                menu.AddMarkupContent(12, "\r\n    ");

                menu.OpenComponent<MudNavLink>(13);
                menu.AddComponentParameter(14, "Href", "/swagger");
                menu.AddAttribute(15, "ChildContent", (RenderFragment)(link =>
                {
                    // The link text uses the localizer key "API"; a missing key falls back to the
                    // key itself.
                    link.AddContent(16, L["API"]);
                }));
                menu.CloseComponent();
            }));
            builder.CloseComponent();
        }

    }
}
