/*
 * Picks the Header template for a ListEntry whose IsHeader is true and Row for any other item,
 * including items that are not ListEntry; both overloads use this same rule.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace TidyTank;

public sealed class ListEntryTemplateSelector : DataTemplateSelector
{
   public DataTemplate? Header { get; set; }
   public DataTemplate? Row { get; set; }
   protected override DataTemplate? SelectTemplateCore(object item) => Pick(item);
   protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container) => Pick(item);
   DataTemplate? Pick(object item) => item is ListEntry entry && entry.IsHeader ? Header : Row;
}
