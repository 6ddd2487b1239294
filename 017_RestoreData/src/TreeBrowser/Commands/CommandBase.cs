/*
 * Provides a base for WPF commands written in XAML as markup extensions. ProvideValue hands back
 * one lazily created instance per derived command type, so every use of the same command shares
 * it. CanExecuteChanged is tied to CommandManager.RequerySuggested, so WPF re-queries CanExecute
 * on its own schedule. The default CanExecute disables commands while a designer hosts the view.
 */
namespace RestoreData.TreeBrowser.Commands
{
    #region using...

    using System;
    using System.Windows;
    using System.ComponentModel;
    using System.Windows.Markup;
    using System.Windows.Input;
    using System.Windows.Media;

    #endregion

    // See this for good details on CanExecute conditions - https://www.codeproject.com/Articles/30848/Understanding-CommandManager-RequerySuggested
    public abstract class CommandBase<T>: MarkupExtension, ICommand where T : class, ICommand, new()
    {
        #region Data Members...

        /// <summary>
        /// Because this static field sits in a generic class, each closed type T has its own field,
        /// so each derived command keeps its own shared instance.
        /// </summary>
        private static T command;

        #endregion

        #region Functions...

        public abstract void Execute(object parameter);

        /// <summary>
        /// The XAML parser calls this for each use of the extension, and it returns the cached T
        /// rather than this instance.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (CommandBase<T>.command == null)
                CommandBase<T>.command = new T();

            return CommandBase<T>.command;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public virtual bool CanExecute(object parameter)
        {
            return CommandBase<T>.IsDesignMode ? false : true;
        }

        public static bool IsDesignMode
        {
            get
            {
                var property = DependencyPropertyDescriptor.FromProperty(DesignerProperties.IsInDesignModeProperty,
                    typeof(FrameworkElement));
                // Visual designers override this property's default, so reading the metadata
                // default detects design mode without needing an element.
                return (bool)property.Metadata.DefaultValue;
            }
        }
        #endregion

        #region Helper Functions...

        /// <summary>
        /// Steps one level up the tree and also handles ContentElements, which
        /// VisualTreeHelper.GetParent does not accept. It tries the logical content parent first,
        /// then FrameworkContentElement.Parent.
        /// </summary>
        public static DependencyObject GetParentObject(DependencyObject child)
        {
            if (child == null)
                return null;

            ContentElement contentElement = child as ContentElement;

            if (contentElement != null)
            {
                DependencyObject parent = ContentOperations.GetParent(contentElement);
                if (parent != null)
                    return parent;

                var fce = contentElement as FrameworkContentElement;
                return fce != null ? fce.Parent : null;
            }

            return VisualTreeHelper.GetParent(child);
        }

        #endregion
    }
}
