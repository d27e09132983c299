/*
 * Renders the root page as two MudPaper panels built directly in code: a row of status buttons
 * coloured from ViewModel.ServicesState, and a table of per-table sync results. BuildRenderTree
 * lays out both panels, uses AddSettingsButton for each status button, and hands the table header
 * and row templates that BuildHeader and BuildRow fill. All of them read ViewModel.ServicesState
 * while rendering, so each render shows its current values. Sequence numbers run on across these
 * methods, from 0 to 88, so each frame keeps a fixed number between renders for Blazor's diffing.
 */
namespace jalmevio.Components.Pages;

using System.Linq;
using jalmevio.Components.Generic;
using jalmevio.Components.ViewModel;
using jalmevio.Data.Database;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

[Route("/")]
public class Home : PageBase<HomeViewModel>
{
    /// <summary>
    /// Raw SVG path markup passed as MudIcon's Icon parameter; BuildRow picks one per row depending
    /// on whether the sync error message has text.
    /// </summary>
    private const string ErrorIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-2h2v2zm0-4h-2V7h2v6z\"/>";
    private const string CheckIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z\"/>";

    [Inject]
    private IStringLocalizer<Main> L { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Class", "ma-10 pa-10 align-content-center");
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(statusBuilder =>
        {
            var state = ViewModel.ServicesState;

            // Each AddSettingsButton call uses six sequence numbers, from the given one up to five
            // above it. Starting at 3, 10 and 17 leaves 9, 16 and 23 free for the whitespace
            // markup between the buttons, so narrowing these gaps would give two frames the same
            // number.
            AddSettingsButton(statusBuilder, 3, state.IsDatabaseConnected, L["Database"]);
            statusBuilder.AddMarkupContent(9, "\r\n    ");
            AddSettingsButton(statusBuilder, 10, state.IsDataLakeConfigured, L["Data Lake"]);
            statusBuilder.AddMarkupContent(16, "\r\n    ");
            AddSettingsButton(statusBuilder, 17, state.IsLicenseValid, L["License"]);
            statusBuilder.AddMarkupContent(23, "\r\n    ");

            statusBuilder.OpenComponent<MudButton>(24);
            statusBuilder.AddComponentParameter(25, "Variant", Variant.Filled);
            statusBuilder.AddComponentParameter(26, "Color", state.IsServicePaused ? Color.Warning : Color.Primary);
            // The callback is created with this component as its receiver, so the click is
            // dispatched through the component and then runs ToggleServicePause on the view model.
            statusBuilder.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ViewModel.ToggleServicePause));
            statusBuilder.AddAttribute(28, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(29, L["Service"]);
                content.AddContent(30, " ");
                content.AddContent(31, ViewModel.ServicesState.IsServicePaused ? L["Paused"] : L["Running"]);
                content.AddMarkupContent(32, " ...\r\n    ");
            }));
            statusBuilder.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(33, "\r\n");

        builder.OpenComponent<MudPaper>(34);
        builder.AddComponentParameter(35, "Class", "ma-10 pa-10");
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(tableBuilder =>
        {
            tableBuilder.OpenComponent<MudTable<SyncInformation>>(37);
            // Rows are ordered by TableName on every render, so the table order doesn't follow the
            // storage order of the values; under the default string comparer, a null name sorts
            // first.
            tableBuilder.AddComponentParameter(38, "Items", ViewModel.ServicesState.SyncInformation.Values.OrderBy(s => s?.TableName));
            tableBuilder.AddComponentParameter(39, "Hover", true);
            tableBuilder.AddComponentParameter(40, "Dense", true);
            tableBuilder.AddComponentParameter(41, "Striped", true);
            tableBuilder.AddComponentParameter(42, "Bordered", true);
            // BuildHeader uses sequence numbers 44 to 63, which is why the RowTemplate parameter
            // jumps from 43 to 64.
            tableBuilder.AddComponentParameter(43, "HeaderContent", (RenderFragment)BuildHeader);
            tableBuilder.AddComponentParameter(64, "RowTemplate", (RenderFragment<SyncInformation>)(context => row => BuildRow(row, context)));
            tableBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Adds a filled button that links to the settings page, coloured Primary when isOk is true and
    /// Error otherwise. It uses sequence numbers from sequence to sequence + 5, so callers must
    /// space consecutive calls at least six apart.
    /// </summary>
    private static void AddSettingsButton(RenderTreeBuilder builder, int sequence, bool isOk, string text)
    {
        builder.OpenComponent<MudButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", Variant.Filled);
        builder.AddComponentParameter(sequence + 2, "Color", isOk ? Color.Primary : Color.Error);
        builder.AddComponentParameter(sequence + 3, "Href", "settings");
        builder.AddAttribute(sequence + 4, "ChildContent", (RenderFragment)(content => content.AddContent(sequence + 5, text)));
        builder.CloseComponent();
    }

    private void BuildHeader(RenderTreeBuilder header)
    {
        var state = ViewModel.ServicesState;

        header.OpenComponent<MudTh>(44);
        header.AddComponentParameter(45, "Class", "pt-5");
        header.AddAttribute(46, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudBadge>(47);
            // When any table has failed, the badge shows the error count; otherwise it shows the
            // count of good tables. For example, TablesError 2 and TablesOk 5 show 2 in Error
            // colour, while TablesError 0 and TablesOk 5 show 5 in Primary.
            cell.AddComponentParameter(48, "Content", state.TablesError > 0 ? state.TablesError : state.TablesOk);
            cell.AddComponentParameter(49, "Color", state.TablesError > 0 ? Color.Error : Color.Primary);
            cell.AddAttribute(50, "ChildContent", (RenderFragment)(badge => badge.AddContent(51, L["Tablename"])));
            cell.CloseComponent();
        }));
        header.CloseComponent();
        header.AddMarkupContent(52, "\r\n            ");

        header.OpenComponent<MudTh>(53);
        header.AddAttribute(54, "ChildContent", (RenderFragment)(cell => cell.AddContent(55, L["Last Count"])));
        header.CloseComponent();
        header.AddMarkupContent(56, "\r\n            ");

        header.OpenComponent<MudTh>(57);
        header.AddAttribute(58, "ChildContent", (RenderFragment)(cell => cell.AddContent(59, L["Status"])));
        header.CloseComponent();
        header.AddMarkupContent(60, "\r\n            ");

        header.OpenComponent<MudTh>(61);
        header.AddAttribute(62, "ChildContent", (RenderFragment)(cell => cell.AddContent(63, L["Last Sync"])));
        header.CloseComponent();
    }

    /// <summary>
    /// Fills one table row from a single SyncInformation, using sequence numbers 65 to 88. It is
    /// static and reads nothing but context, so each row depends only on its own item. The
    /// DataLabel strings are the cell labels MudBlazor shows when the table switches to its stacked
    /// small-screen layout.
    /// </summary>
    private static void BuildRow(RenderTreeBuilder row, SyncInformation context)
    {
        row.OpenComponent<MudTd>(65);
        row.AddComponentParameter(66, "DataLabel", "Tablename");
        row.AddAttribute(67, "ChildContent", (RenderFragment)(cell => cell.AddContent(68, context.TableName)));
        row.CloseComponent();
        row.AddMarkupContent(69, "\r\n            ");

        row.OpenComponent<MudTd>(70);
        row.AddComponentParameter(71, "DataLabel", "LastSyncCount ");
        row.AddAttribute(72, "ChildContent", (RenderFragment)(cell => cell.AddContent(73, context.LastSyncCount)));
        row.CloseComponent();
        row.AddMarkupContent(74, "\r\n            ");

        row.OpenComponent<MudTd>(75);
        row.AddComponentParameter(76, "DataLabel", "LastSyncErrorMessage");
        row.AddAttribute(77, "ChildContent", (RenderFragment)(cell =>
        {
            // A null, empty or whitespace-only message counts as success, so that row gets
            // CheckIcon in Success colour while its tooltip still carries the raw message.
            var hasError = !string.IsNullOrWhiteSpace(context.LastSyncErrorMessage);

            cell.OpenComponent<MudTooltip>(78);
            cell.AddComponentParameter(79, "Text", context.LastSyncErrorMessage);
            cell.AddAttribute(80, "ChildContent", (RenderFragment)(tooltip =>
            {
                tooltip.OpenComponent<MudIcon>(81);
                tooltip.AddComponentParameter(82, "Icon", hasError ? ErrorIcon : CheckIcon);
                tooltip.AddComponentParameter(83, "Color", hasError ? Color.Error : Color.Success);
                tooltip.CloseComponent();
            }));
            cell.CloseComponent();
        }));
        row.CloseComponent();
        row.AddMarkupContent(84, "\r\n            ");

        row.OpenComponent<MudTd>(85);
        row.AddComponentParameter(86, "DataLabel", "LastSyncAt");
        // ToLocalTime converts using the time zone of the process that runs the render, which may
        // not be the viewer's.
        row.AddAttribute(87, "ChildContent", (RenderFragment)(cell => cell.AddContent(88, context.LastSyncAt.ToLocalTime())));
        row.CloseComponent();
    }
}
