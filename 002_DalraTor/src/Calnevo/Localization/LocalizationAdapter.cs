/*
 * Subclasses of WPF controls, data grid columns, a window and a Run send their displayed text
 * through ModuleLanguage. Text-like properties (Text, ToolTip, Header, Title) get new metadata
 * whose coerce callback is ModuleLanguage.Coerce, and each instance registers those properties
 * with ModuleLanguage.Watch. Content and headers shown through templates get a
 * ModuleLanguage.Strings template selector instead. Most of the controls also call
 * ModuleLanguage.InheritStyle with their WPF base type. Item lists that have no template of their
 * own are converted on Loaded, so each item is rendered by a LocalTextBlock or through the Strings
 * selector.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace Calnevo.Localization
{
    public class LocalTextBlock : TextBlock
    {
        static LocalTextBlock()
        {
            // Text now defaults to an empty string. On each coercion, Text is returned unchanged
            // when ModuleLanguage.IsUserText is true for this element; otherwise
            // ModuleLanguage.Coerce's result replaces it.
            TextProperty.OverrideMetadata(typeof(LocalTextBlock),
                new FrameworkPropertyMetadata("", null, (d, v) =>
                    ModuleLanguage.IsUserText(d, TextProperty) ? v : ModuleLanguage.Coerce(d, v)));
            // ToolTip has no such exception, so every coerced tooltip value goes through
            // ModuleLanguage.Coerce.
            ToolTipProperty.OverrideMetadata(typeof(LocalTextBlock),
                new FrameworkPropertyMetadata(null, null, ModuleLanguage.Coerce));
        }

        public LocalTextBlock()
        {
            ModuleLanguage.InheritStyle(this, typeof(TextBlock));
            ModuleLanguage.Watch(this, TextProperty, ToolTipProperty);
            // Forces the Text coerce callback to run again once the element is loaded, so the
            // shown value is recomputed at that point and not only when Text was last set.
            Loaded += (_, _) => CoerceValue(TextProperty);
        }
    }

    public class LocalButton : Button
    {
        static LocalButton()
        {
            ToolTipProperty.OverrideMetadata(typeof(LocalButton),
                new FrameworkPropertyMetadata(null, null, ModuleLanguage.Coerce));
        }

        public LocalButton()
        {
            ModuleLanguage.InheritStyle(this, typeof(Button));
            // Content is displayed through the template picked by ModuleLanguage.Strings. WPF
            // ignores a ContentTemplateSelector whenever a ContentTemplate is set, so an explicit
            // template on an instance bypasses this.
            ContentTemplateSelector = new ModuleLanguage.Strings();
            ModuleLanguage.Watch(this, ToolTipProperty);
        }
    }

    public class LocalCheckBox : CheckBox
    {
        static LocalCheckBox()
        {
            ToolTipProperty.OverrideMetadata(typeof(LocalCheckBox),
                new FrameworkPropertyMetadata(null, null, ModuleLanguage.Coerce));
        }

        public LocalCheckBox()
        {
            ModuleLanguage.InheritStyle(this, typeof(CheckBox));
            ContentTemplateSelector = new ModuleLanguage.Strings();
            ModuleLanguage.Watch(this, ToolTipProperty);
        }
    }

    public class LocalComboBoxItem : ComboBoxItem
    {
        public LocalComboBoxItem()
        {
            ModuleLanguage.InheritStyle(this, typeof(ComboBoxItem));
            ContentTemplateSelector = new ModuleLanguage.Strings();
        }
    }

    public class LocalExpander : Expander
    {
        public LocalExpander()
        {
            ModuleLanguage.InheritStyle(this, typeof(Expander));
            // Expander applies its selector to Header only, so the header goes through Strings
            // while the expanded body does not.
            HeaderTemplateSelector = new ModuleLanguage.Strings();
        }
    }

    public class LocalComboBox : ComboBox
    {
        public LocalComboBox()
        {
            ModuleLanguage.InheritStyle(this, typeof(ComboBox));
            Loaded += (_, _) => LocaliseItems();
        }

        /// <summary>
        /// An explicit ItemTemplate always wins and nothing changes. An existing
        /// ItemTemplateSelector is also kept when DisplayMemberPath is empty. Because this runs on
        /// every Loaded event, the DisplayMemberPath branch effectively happens once: afterwards
        /// ItemTemplate is set and the method returns early.
        /// </summary>
        private void LocaliseItems()
        {
            if (ItemTemplate != null)
                return;
            if (!string.IsNullOrEmpty(DisplayMemberPath))
            {
                var member = DisplayMemberPath;
                // DisplayMemberPath must be cleared before ItemTemplate is assigned, since WPF
                // throws when both are set. For example, "Name" becomes a template of a
                // LocalTextBlock bound to {Binding Name}.
                DisplayMemberPath = "";
                var factory = new FrameworkElementFactory(typeof(LocalTextBlock));
                // Binding onto a LocalTextBlock means each item's text goes through that class's
                // Text coercion.
                factory.SetBinding(TextBlock.TextProperty, new Binding(member));
                ItemTemplate = new DataTemplate { VisualTree = factory };
            }
            else if (ItemTemplateSelector == null)
            {
                // Only reached when there is neither a display path nor a selector, so items fall
                // back to Strings.
                ItemTemplateSelector = new ModuleLanguage.Strings();
            }
        }
    }

    public class LocalTextColumn : DataGridTextColumn
    {
        static LocalTextColumn()
        {
            HeaderProperty.OverrideMetadata(typeof(LocalTextColumn),
                new FrameworkPropertyMetadata(null, null, ModuleLanguage.Coerce));
        }

        public LocalTextColumn()
        {
            ModuleLanguage.Watch(this, HeaderProperty);
        }

        /// <summary>
        /// Replaces the usual display element with a LocalTextBlock that uses the column's
        /// ElementStyle, so displayed cells get the localised Text handling.
        /// </summary>
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            var text = new LocalTextBlock
            {
                Style = ElementStyle
            };
            // Font and foreground values are copied only when they were set on this column itself,
            // so the cell otherwise keeps its inherited values.
            if (ReadLocalValue(DataGridTextColumn.FontFamilyProperty) != DependencyProperty.UnsetValue)
                text.FontFamily = FontFamily;
            if (ReadLocalValue(DataGridTextColumn.FontSizeProperty) != DependencyProperty.UnsetValue)
                text.FontSize = FontSize;
            if (ReadLocalValue(DataGridTextColumn.FontStyleProperty) != DependencyProperty.UnsetValue)
                text.FontStyle = FontStyle;
            if (ReadLocalValue(DataGridTextColumn.FontWeightProperty) != DependencyProperty.UnsetValue)
                text.FontWeight = FontWeight;
            if (ReadLocalValue(DataGridTextColumn.ForegroundProperty) != DependencyProperty.UnsetValue)
                text.Foreground = Foreground;
            // Without a Binding, the cell's Text stays at its default.
            if (Binding != null)
                BindingOperations.SetBinding(text, TextBlock.TextProperty, Binding);
            return text;
        }
    }

    public class LocalMenuItem : MenuItem
    {
        public LocalMenuItem()
        {
            ModuleLanguage.InheritStyle(this, typeof(MenuItem));
            HeaderTemplateSelector = new ModuleLanguage.Strings();
        }
    }

    public class LocalLabel : Label
    {
        public LocalLabel()
        {
            ModuleLanguage.InheritStyle(this, typeof(Label));
            ContentTemplateSelector = new ModuleLanguage.Strings();
        }
    }

    public class LocalContentPresenter : ContentPresenter
    {
        public LocalContentPresenter()
        {
            ContentTemplateSelector = new ModuleLanguage.Strings();
        }
    }

    public class LocalWindow : Window
    {
        static LocalWindow()
        {
            // Title defaults to an empty string, and every value is coerced through
            // ModuleLanguage.Coerce.
            TitleProperty.OverrideMetadata(typeof(LocalWindow),
                new FrameworkPropertyMetadata("", null, ModuleLanguage.Coerce));
        }

        public LocalWindow()
        {
            ModuleLanguage.Watch(this, TitleProperty);
        }
    }

    public class LocalRun : Run
    {
        static LocalRun()
        {
            TextProperty.OverrideMetadata(typeof(LocalRun),
                new FrameworkPropertyMetadata("", null, ModuleLanguage.Coerce));
        }

        public LocalRun()
        {
            ModuleLanguage.Watch(this, TextProperty);
        }

        /// <summary>
        /// Chains to the parameterless constructor first, so Watch is registered before Text is
        /// assigned and coerced.
        /// </summary>
        public LocalRun(string text) : this()
        {
            Text = text;
        }
    }

    public class LocalToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
        public LocalToggleButton()
        {
            ModuleLanguage.InheritStyle(this, typeof(System.Windows.Controls.Primitives.ToggleButton));
            ContentTemplateSelector = new ModuleLanguage.Strings();
        }
    }

    public class LocalRadioButton : RadioButton
    {
        public LocalRadioButton()
        {
            ModuleLanguage.InheritStyle(this, typeof(RadioButton));
            ContentTemplateSelector = new ModuleLanguage.Strings();
        }
    }

    public class LocalTemplateColumn : DataGridTemplateColumn
    {
        static LocalTemplateColumn()
        {
            HeaderProperty.OverrideMetadata(typeof(LocalTemplateColumn),
                new FrameworkPropertyMetadata(null, null, ModuleLanguage.Coerce));
        }

        public LocalTemplateColumn()
        {
            ModuleLanguage.Watch(this, HeaderProperty);
        }
    }

    public class LocalListBox : ListBox
    {
        public LocalListBox()
        {
            ModuleLanguage.InheritStyle(this, typeof(ListBox));
            // Uses the same rules as LocalComboBox.LocaliseItems, inline: an existing ItemTemplate
            // is kept, DisplayMemberPath becomes a LocalTextBlock template, and otherwise Strings
            // is used when no selector is set.
            Loaded += (_, _) =>
            {
                if (ItemTemplate != null)
                    return;

                if (!string.IsNullOrEmpty(DisplayMemberPath))
                {
                    var member = DisplayMemberPath;
                    DisplayMemberPath = "";

                    var factory = new FrameworkElementFactory(typeof(LocalTextBlock));
                    factory.SetBinding(TextBlock.TextProperty, new Binding(member));

                    ItemTemplate = new DataTemplate { VisualTree = factory };
                }
                else if (ItemTemplateSelector == null)
                {
                    ItemTemplateSelector = new ModuleLanguage.Strings();
                }
            };
        }
    }
}
