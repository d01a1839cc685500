/*
 * Builds the sidebar's item template: each generated view binds its title, icon, selection and
 * indicator properties to a WorkspaceSidebarItemViewModel and sends clicks to the page's
 * SidebarItemOnClicked handler.
 */
using Melreto.Studio.Controls;
using Melreto.Studio.Models;
using Microsoft.Maui.Controls;

namespace Melreto.Studio.Pages {

    internal sealed partial class WorkspacePage : global::Microsoft.Maui.Controls.ContentPage {

        private DataTemplate CreateSidebarItemTemplate()
        {
            // The factory runs once for each view the list creates, so every view gets its own
            // bindings and click subscription.
            return new DataTemplate(() =>
            {
                var itemView = new WorkspaceSidebarItemView();
                // These static lambdas capture nothing and resolve against whatever BindingContext
                // the list assigns to the view.
                itemView.SetBinding(WorkspaceSidebarItemView.TitleProperty, static (WorkspaceSidebarItemViewModel item) => item.Title);
                itemView.SetBinding(WorkspaceSidebarItemView.IconGlyphProperty, static (WorkspaceSidebarItemViewModel item) => item.IconGlyph);
                itemView.SetBinding(WorkspaceSidebarItemView.IsSelectedProperty, static (WorkspaceSidebarItemViewModel item) => item.IsSelected);
                itemView.SetBinding(WorkspaceSidebarItemView.IsIndicatorVisibleProperty, static (WorkspaceSidebarItemViewModel item) => item.IsIndicatorVisible);
                itemView.SetBinding(WorkspaceSidebarItemView.IndicatorDescriptionProperty, static (WorkspaceSidebarItemViewModel item) => item.IndicatorDescription);
                itemView.Clicked += SidebarItemOnClicked;
                return itemView;
            });
        }
    }
}
