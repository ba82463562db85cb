/*
 * Edits a string-list property in a property grid as a dropdown checklist. EditValue fills a
 * CheckedListBox from ReferenceCatalog.For and ticks the ids the value already holds. It then
 * blocks in DropDownControl until the dropdown closes and builds the new list from the ticked
 * items.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Quaririx.Editor;

/// <summary>
/// Ticks ids for a <c>List&lt;string&gt;</c> or <c>string[]</c>: the ids <see cref="ReferenceCatalog"/> knows plus any
/// the row already holds (an unknown id stays). A typed id plus Enter adds a line.
/// </summary>
internal sealed class ChecklistEditor : UITypeEditor
{
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) => UITypeEditorEditStyle.DropDown;

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
    {
        // Without a property descriptor or the editor service, the value comes back untouched.
        if (context?.PropertyDescriptor == null
            || !(provider?.GetService(typeof(IWindowsFormsEditorService)) is IWindowsFormsEditorService service))
            return value;
        var held = value as IEnumerable<string> ?? Array.Empty<string>();
        var list = new CheckedListBox{Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.None,
            Font = new Font("Consolas", 9f)};
        foreach (var id in ReferenceCatalog.For(context.PropertyDescriptor.ComponentType, context.PropertyDescriptor.Name))
            list.Items.Add(id, held.Contains(id));
        foreach (var id in held)
            if (!list.Items.Contains(id)) list.Items.Add(id, true);
        var add = new TextBox{Dock = DockStyle.Bottom};
        add.KeyDown += (_, e) =>
        {
            var id = add.Text.Trim();
            if (e.KeyCode != Keys.Enter || id.Length == 0) return;
            if (!list.Items.Contains(id)) list.Items.Add(id, true);
            add.Clear();
            e.SuppressKeyPress = true;
        };
        // Shows one row more than the item count, capped at 14 rows; e.g. 3 ids give 4 rows. The
        // count is taken before any typed additions.
        var panel = new Panel{Width = 240, Height = Math.Min(list.Items.Count + 1, 14) * list.ItemHeight + add.Height + 8};
        panel.Controls.Add(list);
        panel.Controls.Add(add);
        service.DropDownControl(panel);
        var checkedIds = list.CheckedItems.Cast<string>().ToList();
        // Ids kept stay in the row's order; newly ticked ones follow.
        var ticked = held.Where(checkedIds.Contains).Concat(checkedIds.Except(held)).ToList();
        // The same ids in the same order return the original object, so the grid sees no change.
        if (ticked.SequenceEqual(held)) return value;
        // The result matches the property's type: an array for string[], otherwise a List.
        return context.PropertyDescriptor.PropertyType == typeof(string[]) ? ticked.ToArray() : ticked;
    }
}
