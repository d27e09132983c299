/*
 * Renders the settings page at /settings in code rather than markup, as four MudPaper sections for
 * the database connection, the Data Lake link, the table list and the licence. Every input reads
 * its value from the inherited ViewModel and writes edits straight back through a setter lambda.
 * The buttons hand ViewModel methods to MudBlazor as click callbacks. Each builder method numbers
 * its frames on its own, because AddSection inserts the section body as a region, and a region has
 * its own sequence numbering.
 */
namespace jalmevio.Components.Pages;

using jalmevio.Components.Generic;
using jalmevio.Components.ViewModel;
using jalmevio.Data;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

[Route("/settings")]
public class SettingsPage : PageBase<SettingsViewModel>
{
    /// <summary>
    /// Labels are looked up by their English wording; when an entry is missing, the localizer
    /// returns that key text unchanged.
    /// </summary>
    [Inject]
    private IStringLocalizer<Main> L { get; set; } = default!;

    /// <summary>
    /// Sections start at 0, 10, 20 and 30 because AddSection uses its start number and the next two
    /// at this level. The first section takes 0 to 2 and the second 10 to 12, so numbers stay
    /// unique and rising, as Blazor's diffing expects.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        AddSection(builder, 0, L["Database"], BuildDatabase);
        AddSection(builder, 10, L["Data Lake"], BuildDataLake);
        AddSection(builder, 20, L["Tables"], BuildTables);
        AddSection(builder, 30, L["License"], BuildLicense);
    }

    private void BuildDatabase(RenderTreeBuilder builder)
    {
        // The options come from Enum.GetValues, so a new enmDBType member appears here with no
        // further change. Value and ValueChanged together form the two-way binding.
        builder.OpenComponent<MudSelect<enmDBType>>(0);
        builder.AddComponentParameter(1, "Label", (string)L["Database Type"]);
        builder.AddComponentParameter(2, "Value", ViewModel.SelectedDatabaseType);
        builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<enmDBType>(this, value => ViewModel.SelectedDatabaseType = value));
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(select =>
        {
            foreach (var type in Enum.GetValues<enmDBType>())
            {
                // The same sequence numbers repeat for each item, which Blazor allows for frames
                // produced in a loop.
                select.OpenComponent<MudSelectItem<enmDBType>>(5);
                select.AddComponentParameter(6, "Value", type);
                select.CloseComponent();
            }
        }));
        builder.CloseComponent();

        AddTextField(builder, 10, L["Server"], ViewModel.Server, value => ViewModel.Server = value);
        AddTextField(builder, 15, L["Database"], ViewModel.Database, value => ViewModel.Database = value);
        AddSwitch(builder, 20, L["Trusted Connection"], ViewModel.TrustedConnection, value => ViewModel.TrustedConnection = value);
        AddTextField(builder, 30, L["User"], ViewModel.User, value => ViewModel.User = value);

        // Built here instead of with AddTextField so that InputType.Password can mask the typed
        // value.
        builder.OpenComponent<MudTextField<string>>(35);
        builder.AddComponentParameter(36, "Label", (string)L["Password"]);
        builder.AddComponentParameter(37, "InputType", InputType.Password);
        builder.AddComponentParameter(38, "Value", ViewModel.Password);
        builder.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, value => ViewModel.Password = value));
        builder.CloseComponent();

        AddTextField(builder, 40, L["Other"], ViewModel.Other, value => ViewModel.Other = value);
        AddButton(builder, 50, L["Connect"], ViewModel.Connect);
        AddButton(builder, 60, L["Apply"], ViewModel.Apply);
    }

    private void BuildDataLake(RenderTreeBuilder builder)
    {
        // Accept only suggests .ionapi files to the browser's picker. The chosen file reaches
        // ViewModel.UploadFile as an IBrowserFile.
        builder.OpenComponent<MudFileUpload<IBrowserFile>>(0);
        builder.AddComponentParameter(1, "Accept", ".ionapi");
        builder.AddComponentParameter(2, "FilesChanged", EventCallback.Factory.Create<IBrowserFile>(this, ViewModel.UploadFile));
        // The activator is the outlined button that the user clicks to open the file picker.
        builder.AddComponentParameter(3, "ActivatorContent", (RenderFragment)(activator =>
        {
            activator.OpenComponent<MudButton>(4);
            activator.AddComponentParameter(5, "Variant", Variant.Outlined);
            activator.AddComponentParameter(6, "StartIcon", Icons.Material.Filled.UploadFile);
            activator.AddAttribute(7, "ChildContent", (RenderFragment)(button => button.AddContent(8, L["Upload .ionapi file"])));
            activator.CloseComponent();
        }));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(10);
        // Before any upload InforSecurity is null. Both parts then render as empty strings, and
        // the text is a single space.
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(text => text.AddContent(12, $"{ViewModel.InforSecurity?.InforUrl} {ViewModel.InforSecurity?.TenantId}")));
        builder.CloseComponent();

        AddTextField(builder, 20, L["Data Catalog"], ViewModel.DataCatalog, value => ViewModel.DataCatalog = value);
        AddTextField(builder, 25, L["Data Lake"], ViewModel.DataLake, value => ViewModel.DataLake = value);

        // The alert exists only while the flag is set; the next render after it clears removes the
        // alert.
        if (ViewModel.InvalidCredentials)
        {
            builder.OpenComponent<MudAlert>(30);
            builder.AddComponentParameter(31, "Severity", Severity.Warning);
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(alert => alert.AddContent(33, L["The .ionapi file holds no client credentials"])));
            builder.CloseComponent();
        }

        AddButton(builder, 40, L["Connect"], ViewModel.ConnectDataLake);
        AddButton(builder, 50, L["Apply"], ViewModel.ApplyDataLake);
    }

    private void BuildTables(RenderTreeBuilder builder)
    {
        AddTextField(builder, 0, L["Search"], ViewModel.TableSearch, value => ViewModel.TableSearch = value);
        AddSwitch(builder, 5, L["Active tables only"], ViewModel.TableFilterSelected, value => ViewModel.TableFilterSelected = value);

        // Items falls back to an empty array while DataTables is null. Filter is the ViewModel's
        // row predicate, which MudTable applies to each row.
        builder.OpenComponent<MudTable<DataTable>>(10);
        builder.AddComponentParameter(11, "Items", ViewModel.DataTables ?? []);
        builder.AddComponentParameter(12, "Filter", ViewModel.TableFilter);
        builder.AddComponentParameter(13, "Dense", true);
        builder.AddComponentParameter(14, "Hover", true);
        builder.AddComponentParameter(15, "HeaderContent", (RenderFragment)(header =>
        {
            // There are eight headers, in the same order as the eight cells BuildTableRow writes,
            // so adding a column means changing both. The last, empty title heads the action
            // buttons and skips the localizer.
            foreach (var title in new[] { "Tablename", "Table Data", "Audit Data", "Last Changed", "Delete Data Lake Files", "After Days", "Deleted", "" })
            {
                header.OpenComponent<MudTh>(16);
                header.AddAttribute(17, "ChildContent", (RenderFragment)(cell => cell.AddContent(18, title == "" ? "" : L[title])));
                header.CloseComponent();
            }
        }));
        // For each DataTable in Items, the row template builds that row's cells through
        // BuildTableRow.
        builder.AddComponentParameter(19, "RowTemplate", (RenderFragment<DataTable>)(table => row => BuildTableRow(row, table)));
        builder.CloseComponent();

        AddButton(builder, 20, L["Reload"], ViewModel.LoadDataTables);
        AddButton(builder, 30, L["Apply"], ViewModel.ApplyDataTables);
    }

    /// <summary>
    /// The setters only change properties of this row's DataTable, which is the same instance
    /// passed in through Items from ViewModel.DataTables.
    /// </summary>
    private void BuildTableRow(RenderTreeBuilder row, DataTable table)
    {
        row.OpenComponent<MudTd>(0);
        row.AddAttribute(1, "ChildContent", (RenderFragment)(cell => cell.AddContent(2, table.Name)));
        row.CloseComponent();

        AddCheckBoxCell(row, 10, table.ActivateTabledata, value => table.ActivateTabledata = value);
        AddCheckBoxCell(row, 20, table.ActivateAuditdata, value => table.ActivateAuditdata = value);
        AddCheckBoxCell(row, 30, table.IncludeLastChanged, value => table.IncludeLastChanged = value);
        AddCheckBoxCell(row, 40, table.DeleteDataLakeFiles, value => table.DeleteDataLakeFiles = value);

        // Min 0 keeps the field from offering negative days. DataLakeService treats 0 as "delete
        // each document as soon as it is loaded".
        row.OpenComponent<MudTd>(50);
        row.AddAttribute(51, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudNumericField<int>>(52);
            cell.AddComponentParameter(53, "Min", 0);
            cell.AddComponentParameter(54, "Value", table.DeleteDataLakeFilesAfterDays);
            cell.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<int>(this, value => table.DeleteDataLakeFilesAfterDays = value));
            cell.CloseComponent();
        }));
        row.CloseComponent();

        // A null setter makes this cell read-only, so Deleted is shown but cannot be changed here.
        AddCheckBoxCell(row, 60, table.Deleted, null);

        // nowrap keeps the three icon buttons on one line.
        row.OpenComponent<MudTd>(70);
        row.AddComponentParameter(71, "Style", "white-space: nowrap");
        row.AddAttribute(72, "ChildContent", (RenderFragment)(cell =>
        {
            // Each lambda closes over this row's table, so an action always targets the row it was
            // clicked in.
            AddIconButton(cell, 73, Icons.Material.Filled.ViewColumn, L["Exclude Columns from Archiving"], () => ViewModel.StartExcludeSelection(table));
            AddIconButton(cell, 80, Icons.Material.Filled.DeleteSweep, L["Delete Data Lake Files"], () => ViewModel.DeleteDataLakeFiles(table));
            AddIconButton(cell, 90, Icons.Material.Filled.DeleteForever, L["Drop SQL Tables"], () => ViewModel.DeleteDatatables(table));
        }));
        row.CloseComponent();
    }

    private void BuildLicense(RenderTreeBuilder builder)
    {
        var state = ViewModel.ServicesState;
        builder.OpenComponent<MudText>(0);
        // The colour is green only when the licence is valid and support has not expired. The text
        // checks validity alone, so a valid licence with expired support reads "License valid" in
        // the error colour.
        builder.AddComponentParameter(1, "Color", state.IsLicenseValid && !ViewModel.SupportExpirationDatePassed ? Color.Success : Color.Error);
        // The expiration is converted to local time and printed with the current culture's short
        // date pattern.
        builder.AddAttribute(2, "ChildContent", (RenderFragment)(text =>
            text.AddContent(3, $"{(state.IsLicenseValid ? L["License valid"] : L["No valid license"])}, {L["Expiration"]}: {state.LicenseExpiration.ToLocalTime():d}")));
        builder.CloseComponent();

        // The fields bind to the License object captured here, so each edit changes
        // ViewModel.License in place.
        var license = ViewModel.License;
        AddTextField(builder, 10, L["Company Number"], license.CompanyNumber, value => license.CompanyNumber = value);
        AddTextField(builder, 15, L["Company Name"], license.CompanyName, value => license.CompanyName = value);
        AddTextField(builder, 20, L["UID Number"], license.UIDNumber, value => license.UIDNumber = value);
        AddTextField(builder, 25, L["Address"], license.Address, value => license.Address = value);
        AddTextField(builder, 30, L["Postalcode"], license.PostalCode, value => license.PostalCode = value);
        AddTextField(builder, 35, L["City"], license.City, value => license.City = value);
        AddTextField(builder, 40, L["Country"], license.Country, value => license.Country = value);
        AddTextField(builder, 45, L["EMail"], license.Email, value => license.Email = value);
        AddSwitch(builder, 50, L["Accept Mailings"], license.AcceptMailings, value => license.AcceptMailings = value);
        AddSwitch(builder, 55, L["Accept License"], license.AcceptLicense, value => license.AcceptLicense = value);
        AddButton(builder, 60, L["Buy License"], ViewModel.BuyLicense);
        AddButton(builder, 70, L["Request Trial License"], ViewModel.RequestTempLicense);

        // The field shows ViewModel.LicenseInformation and has no ValueChanged, so nothing typed
        // here reaches the ViewModel.
        builder.OpenComponent<MudTextField<string>>(80);
        builder.AddComponentParameter(81, "Label", (string)L["License Information"]);
        builder.AddComponentParameter(82, "Lines", 4);
        builder.AddComponentParameter(83, "ReadOnly", true);
        builder.AddComponentParameter(84, "Value", ViewModel.LicenseInformation);
        builder.CloseComponent();

        AddTextField(builder, 90, L["License Key"], ViewModel.LicenseKey, value => ViewModel.LicenseKey = value);
        AddButton(builder, 95, L["Apply"], ViewModel.ApplyLicense);
    }

    /// <summary>
    /// Uses sequence to sequence + 7, so callers must space their start numbers by at least 8;
    /// BuildRenderTree uses steps of 10. The body goes in through AddContent, which opens a region,
    /// so the body may number its frames from 0 again.
    /// </summary>
    private static void AddSection(RenderTreeBuilder builder, int sequence, string title, RenderFragment content)
    {
        builder.OpenComponent<MudPaper>(sequence);
        builder.AddComponentParameter(sequence + 1, "Class", "ma-4 pa-4");
        builder.AddAttribute(sequence + 2, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(sequence + 3);
            paper.AddComponentParameter(sequence + 4, "Typo", Typo.h6);
            paper.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(text => text.AddContent(sequence + 6, title)));
            paper.CloseComponent();
            paper.AddContent(sequence + 7, content);
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The callback's receiver is this page, so Blazor re-renders the page once the returned task
    /// completes and the ViewModel's new state shows. Uses sequence to sequence + 6.
    /// </summary>
    private void AddButton(RenderTreeBuilder builder, int sequence, string text, Func<Task> onClick)
    {
        builder.OpenComponent<MudButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Class", "ma-2");
        builder.AddComponentParameter(sequence + 2, "Variant", Variant.Filled);
        builder.AddComponentParameter(sequence + 3, "Color", Color.Primary);
        builder.AddComponentParameter(sequence + 4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddAttribute(sequence + 5, "ChildContent", (RenderFragment)(button => button.AddContent(sequence + 6, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence to sequence + 3. The row's calls start at 73, 80 and 90, so these never
    /// overlap.
    /// </summary>
    private void AddIconButton(RenderTreeBuilder builder, int sequence, string icon, string title, Func<Task> onClick)
    {
        builder.OpenComponent<MudIconButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Icon", icon);
        builder.AddComponentParameter(sequence + 2, "title", title);
        builder.AddComponentParameter(sequence + 3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.CloseComponent();
    }

    /// <summary>
    /// Uses sequence to sequence + 6. With a null setValue the box is read-only and gets no
    /// ValueChanged. The value is captured at render time, so a change shows only after the setter
    /// runs and the page re-renders.
    /// </summary>
    private void AddCheckBoxCell(RenderTreeBuilder row, int sequence, bool value, Action<bool>? setValue)
    {
        row.OpenComponent<MudTd>(sequence);
        row.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(cell =>
        {
            cell.OpenComponent<MudCheckBox<bool>>(sequence + 2);
            cell.AddComponentParameter(sequence + 3, "Value", value);
            cell.AddComponentParameter(sequence + 4, "ReadOnly", setValue == null);
            cell.AddComponentParameter(sequence + 5, "Color", Color.Primary);
            if (setValue != null)
                cell.AddComponentParameter(sequence + 6, "ValueChanged", EventCallback.Factory.Create<bool>(this, setValue));
            cell.CloseComponent();
        }));
        row.CloseComponent();
    }
}
