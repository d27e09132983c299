/*
 * Renders the license page as a single card inside a grid item that spans all 12 columns on
 * extra-small screens and half the width from sm up. BuildRenderTree builds the grid and card
 * frame and delegates the card body to BuildCardContent and the action area to BuildCardActions.
 * The body's text fields and switches read from the view model and its License object and write
 * input back to them, while the Decode and Apply buttons call DecodeInfo and ApplyLicense.
 * Sequence numbers continue across the three methods, from 0 to 111, so each frame keeps the same
 * number between renders.
 */
namespace jalmevio.Components.Pages;

using jalmevio.Components.Generic;
using jalmevio.Components.ViewModel;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

[Route("/license")]
public class License : PageBase<LicenseViewModel>
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h3>License</h3>\r\n\r\n");
        builder.OpenComponent<MudGrid>(1);
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
        {
            grid.OpenComponent<MudItem>(3);
            grid.AddComponentParameter(4, "xs", 12);
            grid.AddComponentParameter(5, "sm", 6);
            grid.AddAttribute(6, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudCard>(7);
                item.AddAttribute(8, "ChildContent", (RenderFragment)(card =>
                {
                    card.OpenComponent<MudCardContent>(9);
                    card.AddAttribute(10, "ChildContent", (RenderFragment)BuildCardContent);
                    card.CloseComponent();
                    // BuildCardContent uses 11 through 100, since its last AddTextField call
                    // starts at 97 and takes four numbers, so the card's next frame starts at 101.
                    card.AddMarkupContent(101, "\r\n            ");

                    card.OpenComponent<MudCardActions>(102);
                    card.AddAttribute(103, "ChildContent", (RenderFragment)BuildCardActions);
                    card.CloseComponent();
                }));
                item.CloseComponent();
            }));
            grid.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildCardContent(RenderTreeBuilder content)
    {
        content.OpenComponent<MudText>(11);
        content.AddComponentParameter(12, "Typo", Typo.h6);
        content.AddAttribute(13, "ChildContent", (RenderFragment)(text => text.AddContent(14, "License Information")));
        content.CloseComponent();
        content.AddMarkupContent(15, "\r\n                ");

        // Each AddTextField call is given a block of four sequence numbers, here 16 to 19, which
        // is why the following markup uses 20. The switches below take five each, 75 to 79 and 81
        // to 85.
        AddTextField(content, 16, "License Information", ViewModel.LicenseInformation, value => ViewModel.LicenseInformation = value);
        content.AddMarkupContent(20, "\r\n                ");

        content.OpenComponent<MudButton>(21);
        // Wrapping the method group in new Action selects the parameterless overload of
        // EventCallback.Factory.Create, so DecodeInfo runs on click without receiving the mouse
        // arguments.
        content.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ViewModel.DecodeInfo)));
        content.AddComponentParameter(23, "Color", Color.Primary);
        content.AddComponentParameter(24, "Variant", Variant.Filled);
        content.AddAttribute(25, "ChildContent", (RenderFragment)(button => button.AddContent(26, "Decode")));
        content.CloseComponent();
        content.AddMarkupContent(27, "\r\n                ");

        // A read-only ten-line field that shows whatever LicenseInformationDecoded holds when the
        // page renders.
        content.OpenComponent<MudTextField<string>>(28);
        content.AddComponentParameter(29, "Lines", 10);
        content.AddComponentParameter(30, "Label", "License");
        content.AddComponentParameter(31, "ReadOnly", true);
        content.AddComponentParameter(32, "Value", ViewModel.LicenseInformationDecoded);
        content.AddComponentParameter(33, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ViewModel.LicenseInformationDecoded = value));
        content.CloseComponent();
        content.AddMarkupContent(34, "\r\n                ");

        // The remaining fields are two-way bound to properties of ViewModel.License: each getter
        // supplies the shown value and each setter lambda writes the input straight back. This
        // means License must not be null when the page renders.
        AddTextField(content, 35, "Company Number", ViewModel.License.CompanyNumber, value => ViewModel.License.CompanyNumber = value);
        content.AddMarkupContent(39, "\r\n                ");
        AddTextField(content, 40, "Company Name", ViewModel.License.CompanyName, value => ViewModel.License.CompanyName = value);
        content.AddMarkupContent(44, "\r\n                ");
        AddTextField(content, 45, "UID Number", ViewModel.License.UIDNumber, value => ViewModel.License.UIDNumber = value);
        content.AddMarkupContent(49, "\r\n                ");
        AddTextField(content, 50, "Address", ViewModel.License.Address, value => ViewModel.License.Address = value);
        content.AddMarkupContent(54, "\r\n                ");
        AddTextField(content, 55, "Postalcode", ViewModel.License.PostalCode, value => ViewModel.License.PostalCode = value);
        content.AddMarkupContent(59, "\r\n                ");
        AddTextField(content, 60, "City", ViewModel.License.City, value => ViewModel.License.City = value);
        content.AddMarkupContent(64, "\r\n                ");
        AddTextField(content, 65, "Country", ViewModel.License.Country, value => ViewModel.License.Country = value);
        content.AddMarkupContent(69, "\r\n                ");
        AddTextField(content, 70, "EMail", ViewModel.License.Email, value => ViewModel.License.Email = value);
        content.AddMarkupContent(74, "\r\n                ");
        AddSwitch(content, 75, "Accept Mailings", ViewModel.License.AcceptMailings, value => ViewModel.License.AcceptMailings = value);
        content.AddMarkupContent(80, "\r\n                ");
        AddSwitch(content, 81, "Accept License", ViewModel.License.AcceptLicense, value => ViewModel.License.AcceptLicense = value);
        content.AddMarkupContent(86, "\r\n                ");
        AddTextField(content, 87, "Expiration Date", ViewModel.License.ExpirationDate, value => ViewModel.License.ExpirationDate = value);
        content.AddMarkupContent(91, "\r\n                ");
        AddTextField(content, 92, "Support Expiration Date", ViewModel.License.SupportExpirationDate, value => ViewModel.License.SupportExpirationDate = value);
        content.AddMarkupContent(96, "\r\n                ");
        AddTextField(content, 97, "Tenant ID", ViewModel.License.TenantId, value => ViewModel.License.TenantId = value);
    }

    private void BuildCardActions(RenderTreeBuilder actions)
    {
        actions.OpenComponent<MudButton>(104);
        // Uses the same explicit Action wrapping as the Decode button, so ApplyLicense is called
        // without arguments.
        actions.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Action(ViewModel.ApplyLicense)));
        actions.AddComponentParameter(106, "Color", Color.Primary);
        actions.AddComponentParameter(107, "Variant", Variant.Filled);
        actions.AddAttribute(108, "ChildContent", (RenderFragment)(button => button.AddContent(109, "Apply")));
        actions.CloseComponent();
        actions.AddMarkupContent(110, "\r\n                ");

        // The license key field sits in the action area after the Apply button and starts at 111,
        // past every number used in BuildCardContent.
        AddTextField(actions, 111, "License Key", ViewModel.LicenseKey, value => ViewModel.LicenseKey = value);
    }
}
