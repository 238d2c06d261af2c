/*
 * The attached Affordance the start screen sets on an element to name what its hotkey acts on.
 */
using System.Windows;

namespace SelsaRel.App.Resources;

/// <summary>
/// Hotkey markup: <c>res:Hotkey.Affordance="{Binding}"</c> attaches the item a hotkey stands for to
/// the element that shows it.
/// </summary>
public static class Hotkey
{
    public static readonly DependencyProperty AffordanceProperty = DependencyProperty.RegisterAttached(
        "Affordance", typeof(object), typeof(Hotkey), new PropertyMetadata(null));

    public static object GetAffordance(DependencyObject element) => element.GetValue(AffordanceProperty);

    public static void SetAffordance(DependencyObject element, object value) => element.SetValue(AffordanceProperty, value);
}
