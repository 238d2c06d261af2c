/*
 * A content host that marks what it wraps for the keyboard hints: the mode and motif of the hint,
 * the key it shows, and the commands a group stands for. Attached forms of the same marks let an
 * element carry them without a host.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SelsaRel.Core.Commands;

namespace SelsaRel.App.Views;

/// <summary>
/// Wraps one element (Mode "Sub") or a group of them (Mode "Group") and names its hint's motif.
/// The motif is inherited, so an element inside a host can read the motif it sits in.
/// </summary>
public sealed class AffordedChild : ContentControl
{
    public static readonly DependencyProperty ModeProperty = DependencyProperty.Register(
        nameof(Mode), typeof(string), typeof(AffordedChild), new PropertyMetadata(null));

    public static readonly DependencyProperty MotifProperty = DependencyProperty.RegisterAttached(
        nameof(Motif), typeof(string), typeof(AffordedChild),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty AccessKeyProperty = DependencyProperty.Register(
        nameof(AccessKey), typeof(string), typeof(AffordedChild), new PropertyMetadata(null));

    /// <summary>Which part of its host an element is, such as "BodyGroup".</summary>
    public static readonly DependencyProperty PartProperty = DependencyProperty.RegisterAttached(
        "Part", typeof(string), typeof(AffordedChild), new PropertyMetadata(null));

    /// <summary>The word the hint puts inside the shortcut, such as "Open".</summary>
    public static readonly DependencyProperty ShortcutInfixProperty = DependencyProperty.RegisterAttached(
        "ShortcutInfix", typeof(string), typeof(AffordedChild), new PropertyMetadata(null));

    /// <summary>The name the hint gives the element; empty for none.</summary>
    public static readonly DependencyProperty AffordanceNameProperty = DependencyProperty.RegisterAttached(
        "AffordanceName", typeof(string), typeof(AffordedChild), new PropertyMetadata(null));

    /// <summary>The kind of hint an element takes, such as "Action".</summary>
    public static readonly DependencyProperty AffordanceProperty = DependencyProperty.RegisterAttached(
        "Affordance", typeof(string), typeof(AffordedChild), new PropertyMetadata(null));

    /// <summary>Whether the hint shows while the element does; a hovered or pressed button turns it off.</summary>
    public static readonly DependencyProperty CheckVisibilitySwitchProperty = DependencyProperty.RegisterAttached(
        "CheckVisibilitySwitch", typeof(bool), typeof(AffordedChild), new PropertyMetadata(true));

    /// <summary>"Sub" for one element, "Group" for several.</summary>
    public string Mode
    {
        get => (string)GetValue(ModeProperty);
        set => SetValue(ModeProperty, value);
    }

    public string Motif
    {
        get => (string)GetValue(MotifProperty);
        set => SetValue(MotifProperty, value);
    }

    /// <summary>The key the hint shows, such as a row's number.</summary>
    public string AccessKey
    {
        get => (string)GetValue(AccessKeyProperty);
        set => SetValue(AccessKeyProperty, value);
    }

    /// <summary>The commands a group stands for.</summary>
    public Collection<CommandId> Members { get; } = [];

    public static string GetMotif(DependencyObject element) => (string)element.GetValue(MotifProperty);
    public static void SetMotif(DependencyObject element, string value) => element.SetValue(MotifProperty, value);
    public static string GetPart(DependencyObject element) => (string)element.GetValue(PartProperty);
    public static void SetPart(DependencyObject element, string value) => element.SetValue(PartProperty, value);
    public static string GetShortcutInfix(DependencyObject element) => (string)element.GetValue(ShortcutInfixProperty);
    public static void SetShortcutInfix(DependencyObject element, string value) => element.SetValue(ShortcutInfixProperty, value);
    public static string GetAffordanceName(DependencyObject element) => (string)element.GetValue(AffordanceNameProperty);
    public static void SetAffordanceName(DependencyObject element, string value) => element.SetValue(AffordanceNameProperty, value);
    public static string GetAffordance(DependencyObject element) => (string)element.GetValue(AffordanceProperty);
    public static void SetAffordance(DependencyObject element, string value) => element.SetValue(AffordanceProperty, value);
    public static bool GetCheckVisibilitySwitch(DependencyObject element) => (bool)element.GetValue(CheckVisibilitySwitchProperty);
    public static void SetCheckVisibilitySwitch(DependencyObject element, bool value) => element.SetValue(CheckVisibilitySwitchProperty, value);
}
