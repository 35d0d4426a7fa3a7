/*
 * A markup extension that returns a OneWay binding to Localizer.Current with the path "[Key]". The
 * bound text follows SetLanguage through the "Item[]" change notification.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Launcher.App.Infrastructure;

/// <summary>Binds a XAML property to a localized string that follows language changes.</summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class TrExtension : MarkupExtension
{
    public TrExtension() { }

    public TrExtension(string key) { Key = key; }

    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding("[" + Key + "]") { Source = Localizer.Current, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
}
