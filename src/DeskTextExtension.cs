/*
 * A XAML markup extension returning Chinese or English text per edition.
 */
using System;
using System.Windows.Markup;

namespace Zentario.Desk;

public sealed class DeskTextExtension(string chinese, string english) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => DeskLanguage.Text(chinese, english);
}
