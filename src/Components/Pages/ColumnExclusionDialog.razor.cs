/*
 * Shows a dialog that lets the user choose which columns of a table to exclude. OnInitialized
 * copies DataTable.AuditdataExcludes into the working list Excluded. RenderDialogContent draws one
 * switch per column of TableEntity.ColumnsWithOutPKAndExcludes, and each switch adds or removes
 * its column name in that list. Ok closes the dialog with the list as a string array in
 * DialogResult.Ok, while Cancel closes it without a result, so the caller decides whether to apply
 * the change.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using jalmevio.Data;
using MudBlazor;

namespace jalmevio.Components.Pages
{
    public class ColumnExclusionDialog : ComponentBase
    {
        [Inject]
        private IStringLocalizer<Main> L { get; set; } = default!;

        [CascadingParameter]
        private IMudDialogInstance MudDialog { get; set; } = default!;

        [Parameter]
        public DataTable? DataTable { get; set; }

        [Parameter]
        public TableEntity? TableEntity { get; set; }

        /// <summary>
        /// The working selection is edited in place and reaches the caller only through Submit.
        /// </summary>
        private List<string> Excluded = [];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.AddContent(2, L["Exclude Columns from Archiving"]);
            }));
            // RenderDialogContent uses sequence numbers 4 to 8 inside its loop, so DialogActions
            // continues at 9.
            builder.AddAttribute(3, "DialogContent", (RenderFragment)RenderDialogContent);
            builder.AddAttribute(9, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(10);
                actions.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
                actions.AddAttribute(12, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(13, "Cancel");
                }));
                actions.CloseComponent();
                actions.AddMarkupContent(14, "\r\n        ");

                actions.OpenComponent<MudButton>(15);
                actions.AddComponentParameter(16, "Color", Color.Primary);
                actions.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Submit));
                actions.AddAttribute(18, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddContent(19, "Ok");
                }));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private void RenderDialogContent(RenderTreeBuilder builder)
        {
            // A null TableEntity yields an empty array, so the dialog then shows no switches and
            // Ok returns the excludes as they were loaded.
            TableEntity.Column[] columns = TableEntity?.ColumnsWithOutPKAndExcludes.ToArray() ?? [];

            foreach (var column in columns)
            {
                builder.OpenComponent<MudSwitch<bool>>(4);
                builder.AddComponentParameter(5, "Value", IsExcluded(column.Name));
                builder.AddComponentParameter(6, "Label", $"{column.Description} ({column.Name})");
                // Each foreach iteration has its own column variable, so every lambda updates the
                // column of its own switch.
                builder.AddComponentParameter(7, "ValueChanged", EventCallback.Factory.Create<bool>(this, (bool value) =>
                {
                    SetExcluded(column.Name, value);
                }));
                builder.AddComponentParameter(8, "Color", Color.Primary);
                builder.CloseComponent();
            }
        }

        protected override void OnInitialized()
        {
            // ToList makes a copy, so toggling switches never changes AuditdataExcludes directly;
            // a missing DataTable or a null list starts the selection empty.
            Excluded = this.DataTable?.AuditdataExcludes?.ToList() ?? [];

            base.OnInitialized();
        }

        private bool IsExcluded(string column)
        {
            return this.Excluded.Contains(column);
        }

        private void SetExcluded(string column, bool exclude)
        {
            if (exclude)
            {
                this.Excluded.Add(column);
            }
            else
            {
                // List.Remove deletes the first matching name and does nothing when the name is
                // not present.
                this.Excluded.Remove(column);
            }
        }

        /// <summary>
        /// ToArray hands the caller a snapshot of the selection; the null-conditional skips closing
        /// when no dialog instance is cascaded.
        /// </summary>
        private void Submit() => MudDialog?.Close(DialogResult.Ok(this.Excluded.ToArray()));
        private void Cancel() => MudDialog?.Cancel();
    }
}
