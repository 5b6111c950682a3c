/*
 * Turns a XAML key into a one-way binding on the shared LocalizationService instance. The
 * displayed text follows that service's change notifications for its indexer.
 */
using System;
using System.Windows.Markup;
using DataAcquisition.Services.Localization; 

namespace DataAcquisition.Markup
{
    public class LocalizeExtension : MarkupExtension
    {
        public string Key { get; set; }

        public LocalizeExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // The path "[Key]" targets the indexer, so a key Save binds to path [Save].
            var binding = new System.Windows.Data.Binding($"[{Key}]")
            {
                Source = LocalizationService.Instance,
                Mode = System.Windows.Data.BindingMode.OneWay
            };
            return binding.ProvideValue(serviceProvider);
        }
    }
}
