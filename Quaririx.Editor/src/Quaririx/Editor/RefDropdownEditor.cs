/*
 * Supplies a property-grid dropdown that offers "(none)" followed by the ids ReferenceCatalog
 * lists for the property being edited. The edited value changes only when a line is clicked or
 * Enter is pressed. Choosing "(none)" stores an empty string; closing the dropdown any other way
 * keeps the old value.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace Quaririx.Editor;

/// <summary>A dropdown of the ids <see cref="ReferenceCatalog"/> knows for a string property; the first line clears it.</summary>
internal sealed class RefDropdownEditor : UITypeEditor
{
    public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context) => UITypeEditorEditStyle.DropDown;

    public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
    {
        // Without a property descriptor or the Windows Forms editor service no dropdown can be
        // shown, so the value is returned unchanged.
        if (context?.PropertyDescriptor == null
            || !(provider?.GetService(typeof(IWindowsFormsEditorService)) is IWindowsFormsEditorService service))
            return value;
        var list = new ListBox{BorderStyle = BorderStyle.None, IntegralHeight = false, Font = new Font("Consolas", 9f)};
        list.Items.Add("(none)");
        list.Items.AddRange(ReferenceCatalog.For(context.PropertyDescriptor.ComponentType, context.PropertyDescriptor.Name));
        // The list shows at most 14 rows; longer lists scroll.
        list.Height = Math.Min(list.Items.Count, 14) * list.ItemHeight + 4;
        var current = value as string ?? "";
        // An empty value selects "(none)". A value missing from the catalog gives −1, so nothing
        // is selected.
        list.SelectedIndex = current.Length == 0 ? 0 : list.Items.IndexOf(current);
        bool picked = false;
        list.Click += delegate { picked = true; service.CloseDropDown(); };
        list.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { picked = true; service.CloseDropDown(); } };
        service.DropDownControl(list);
        // The dropdown can close without a click or Enter, which leaves picked false, and then the
        // old value is kept.
        if (!picked || list.SelectedIndex < 0) return value;
        return list.SelectedIndex == 0 ? "" : (string)list.SelectedItem;
    }
}
