/*
 * Lets a SystemIntegrationViewModel ask a view to focus a faulty text box and collect input errors
 * held by the view's bindings. Attach ties Loaded, Unloaded and DataContextChanged together so
 * that one view model at a time holds the view's Focus handler and its Errors validator under the
 * area key. Both of these walk the visual tree through Descendants.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using TelteRex.Services;
using TelteRex.ViewModels;

namespace TelteRex.Views.Controls;

internal static class CommunicationFieldNavigation
{
    public static void Attach(UserControl view, string area)
    {
        // Remembers the subscribed view model so that Unbind detaches the same instance after
        // DataContext changes.
        SystemIntegrationViewModel? owner = null;

        void Bind()
        {
            // Skipping the same instance stops a repeated Loaded from subscribing Focus twice.
            if (view.DataContext is not SystemIntegrationViewModel viewModel || ReferenceEquals(owner, viewModel))
                return;

            owner = viewModel;
            owner.CommunicationIssueFocusRequested += Focus;
            owner.CommunicationInputValidators[area] = Errors;
        }

        void Unbind()
        {
            if (owner is null)
                return;

            owner.CommunicationIssueFocusRequested -= Focus;
            owner.CommunicationInputValidators.Remove(area);
            owner = null;
        }

        void Focus(CommunicationDraftItem item, IReadOnlyList<string> fields)
        {
            // Deferred to Loaded priority so pending layout finishes before the search.
            view.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                if (!view.IsVisible)
                    return;

                // Tries the fields in order and takes the first TextBox bound to the item at that
                // path. For fields [Port, Host] with no Port box, the Host box wins.
                TextBox? target = fields
                    .Select(field => Descendants(view).OfType<TextBox>().FirstOrDefault(t =>
                        ReferenceEquals(t.DataContext, item)
                        && field == t.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path.Path))
                    .FirstOrDefault(t => t is not null);
                if (target is null)
                    return;

                // Opens every enclosing Expander up to the view so that a collapsed box becomes
                // visible.
                for (DependencyObject? ancestor = target; ancestor is not null && !ReferenceEquals(ancestor, view); ancestor = VisualTreeHelper.GetParent(ancestor))
                {
                    if (ancestor is Expander expander)
                        expander.SetCurrentValue(Expander.IsExpandedProperty, true);
                }

                // Forces layout so the opened content has positions before scrolling.
                view.UpdateLayout();
                target.BringIntoView();
                target.Focus();
                target.SelectAll();
                // Scrolls the nearest ScrollViewer to 30 units above the box. A box at 20 gives
                // Max(0, -10) = 0.
                for (DependencyObject? ancestor = target; ancestor is not null && !ReferenceEquals(ancestor, view); ancestor = VisualTreeHelper.GetParent(ancestor))
                {
                    if (ancestor is ScrollViewer scroller && scroller.Content is Visual content)
                    {
                        double offset = target.TransformToAncestor(content).Transform(new Point()).Y;
                        scroller.ScrollToVerticalOffset(System.Math.Max(0, offset - 30));
                        break;
                    }
                }
            });
        }

        IReadOnlyList<CommunicationSetupIssue> Errors()
        {
            List<CommunicationSetupIssue> issues = [];
            // Only visible, enabled boxes count. Errors from NotifyDataErrorValidationRule are
            // skipped, keeping those from the binding's other rules.
            foreach (TextBox field in Descendants(view).OfType<TextBox>()
                         .Where(t => t.IsVisible && t.IsEnabled)
                         .Where(t => Validation.GetErrors(t).Any(e => e.RuleInError is not NotifyDataErrorValidationRule)))
            {
                string property = field.GetBindingExpression(TextBox.TextProperty)?.ParentBinding.Path.Path ?? "";
                var (itemId, objectName) = field.DataContext switch
                {
                    EquipmentConnectionDraftItem work => (work.StableId, work.DisplayName),
                    ProtocolChannelDraftItem channel => (channel.Id, channel.DisplayName),
                    _ => ("", ""),
                };
                // Boxes bound to other item types get an empty id and are not reported.
                if (itemId.Length == 0)
                    continue;
                issues.Add(new(area, itemId, objectName, "InvalidCommunicationInput",
                    $"Enter a valid value for {property}.",
                    "Correct the highlighted entry before validating.", [property]));
            }
            return issues;
        }

        view.Loaded += (_, _) => Bind();
        view.Unloaded += (_, _) => Unbind();
        view.DataContextChanged += (_, _) =>
        {
            // Binds again only when loaded, since Loaded binds otherwise.
            Unbind();
            if (view.IsLoaded)
                Bind();
        };
    }

    /// <summary>
    /// Yields the visual children depth-first, each before its own descendants, excluding root.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            yield return child;
            foreach (DependencyObject descendant in Descendants(child))
                yield return descendant;
        }
    }
}
