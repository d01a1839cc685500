/*
 * Builds the app's shared implicit and keyed styles in code, taking colors by key as dynamic
 * resources so that they follow theme changes.
 */
using Melreto.Studio.Controls;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;

namespace Melreto.Studio.Resources.Styles
{
    internal sealed partial class Styles : global::Microsoft.Maui.Controls.ResourceDictionary
    {
        /// <summary>
        /// A style with BasedOn finds its base through this[...], so the base style must be added
        /// before it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        private void InitializeComponent()
        {
            Add(new Style(typeof(Page))
            {
                ApplyToDerivedTypes = true,
                Setters =
                {
                    Set(Page.PaddingProperty, new Thickness(0)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("PageBackground")),
                },
            });

            Add(new Style(typeof(Border))
            {
                Setters =
                {
                    Set(Border.StrokeProperty, Dynamic("PanelBorder")),
                    Set(Border.StrokeShapeProperty, new Rectangle()),
                    Set(Border.StrokeThicknessProperty, 1.0),
                },
            });

            Add(new Style(typeof(Label))
            {
                Setters =
                {
                    Set(Label.TextColorProperty, Dynamic("TextEnabled")),
                    Set(VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent),
                    Set(Label.FontFamilyProperty, "Outfit"),
                    Set(Label.FontSizeProperty, 15.0),
                },
            });

            Add(new Style(typeof(Button))
            {
                Setters =
                {
                    Set(Button.TextColorProperty, Dynamic("InverseTextEnabled")),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("Accent")),
                    Set(Button.FontFamilyProperty, "Outfit"),
                    Set(Button.FontSizeProperty, 15.0),
                    Set(Button.BorderColorProperty, Dynamic("Accent")),
                    Set(Button.BorderWidthProperty, 1.0),
                    Set(Button.CornerRadiusProperty, 6),
                    Set(Button.PaddingProperty, new Thickness(12, 7)),
                    Set(VisualElement.MinimumHeightRequestProperty, 34.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 32.0),
                },
            });

            Add("SecondaryActionButtonStyle", new Style(typeof(Button))
            {
                Setters =
                {
                    Set(Button.TextColorProperty, Dynamic("TextEnabled")),
                    Set(VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent),
                    Set(Button.FontFamilyProperty, "Outfit"),
                    Set(Button.FontSizeProperty, 15.0),
                    Set(Button.BorderColorProperty, Dynamic("ActionBorder")),
                    Set(Button.BorderWidthProperty, 1.0),
                    Set(Button.CornerRadiusProperty, 6),
                    Set(Button.PaddingProperty, new Thickness(12, 7)),
                    Set(VisualElement.MinimumHeightRequestProperty, 34.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 32.0),
                },
            });

            Add("SecondaryActionButtonViewStyle", new Style(typeof(TextButtonView))
            {
                Setters =
                {
                    Set(TextButtonView.TextColorProperty, Dynamic("TextEnabled")),
                    Set(VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent),
                    Set(TextButtonView.TextFontFamilyProperty, "Outfit"),
                    Set(TextButtonView.TextFontSizeProperty, 15.0),
                    Set(Border.StrokeProperty, Dynamic("ActionBorder")),
                    Set(Border.StrokeThicknessProperty, 1.0),
                    Set(Border.StrokeShapeProperty, Rounded(6)),
                    Set(Border.PaddingProperty, new Thickness(12, 7)),
                    Set(VisualElement.MinimumHeightRequestProperty, 34.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 32.0),
                },
            });

            Add("CompactActionButtonViewStyle", new Style(typeof(TextButtonView))
            {
                BasedOn = (Style)this["SecondaryActionButtonViewStyle"],
                Setters =
                {
                    Set(Border.PaddingProperty, new Thickness(12, 7)),
                    Set(TextButtonView.TextFontSizeProperty, 14.0),
                    Set(Border.StrokeShapeProperty, Rounded(6)),
                    Set(VisualElement.MinimumHeightRequestProperty, 32.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 48.0),
                },
            });

            Add("CompactDangerActionButtonViewStyle", new Style(typeof(TextButtonView))
            {
                BasedOn = (Style)this["CompactActionButtonViewStyle"],
                Setters =
                {
                    Set(TextButtonView.TextColorProperty, Dynamic("ActionDangerForeground")),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("DangerBackground")),
                    Set(Border.StrokeProperty, Dynamic("ActionDangerBorder")),
                },
            });

            Add("AppsIconButtonStyle", new Style(typeof(Button))
            {
                Setters =
                {
                    Set(VisualElement.WidthRequestProperty, 32.0),
                    Set(VisualElement.HeightRequestProperty, 32.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 32.0),
                    Set(VisualElement.MinimumHeightRequestProperty, 32.0),
                    Set(Button.PaddingProperty, new Thickness(0)),
                    Set(Button.CornerRadiusProperty, 6),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("ActionBackground")),
                    Set(Button.BorderColorProperty, Dynamic("ActionBorder")),
                    Set(Button.BorderWidthProperty, 1.0),
                    Set(Button.FontFamilyProperty, "PhosphorLight"),
                    Set(Button.FontSizeProperty, 18.0),
                    Set(Button.TextColorProperty, Dynamic("ActionInfoForeground")),
                },
            });

            Add("AppsDangerIconButtonStyle", new Style(typeof(Button))
            {
                BasedOn = (Style)this["AppsIconButtonStyle"],
                Setters =
                {
                    Set(Button.BorderColorProperty, Dynamic("ActionDangerBorder")),
                    Set(Button.TextColorProperty, Dynamic("ActionDangerForeground")),
                },
            });

            Add("IconActionButtonStyle", new Style(typeof(Button))
            {
                Setters =
                {
                    Set(VisualElement.WidthRequestProperty, 32.0),
                    Set(VisualElement.HeightRequestProperty, 32.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 32.0),
                    Set(VisualElement.MinimumHeightRequestProperty, 32.0),
                    Set(Button.PaddingProperty, new Thickness(0)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("ActionBackground")),
                    Set(Button.BorderColorProperty, Dynamic("ActionBorder")),
                    Set(Button.BorderWidthProperty, 1.0),
                    Set(Button.CornerRadiusProperty, 6),
                    Set(Button.FontFamilyProperty, "PhosphorLight"),
                    Set(Button.FontSizeProperty, 19.0),
                    Set(Button.TextColorProperty, Dynamic("TextEnabled")),
                },
            });

            Add("CompactIconActionButtonStyle", new Style(typeof(Button))
            {
                BasedOn = (Style)this["IconActionButtonStyle"],
                Setters =
                {
                    Set(VisualElement.WidthRequestProperty, 30.0),
                    Set(VisualElement.HeightRequestProperty, 30.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 30.0),
                    Set(VisualElement.MinimumHeightRequestProperty, 30.0),
                    Set(Button.CornerRadiusProperty, 6),
                    Set(Button.FontSizeProperty, 18.0),
                },
            });

            Add("DangerIconActionButtonStyle", new Style(typeof(Button))
            {
                BasedOn = (Style)this["IconActionButtonStyle"],
                Setters =
                {
                    Set(Button.BorderColorProperty, Dynamic("ActionDangerBorder")),
                    Set(Button.TextColorProperty, Dynamic("ActionDangerForeground")),
                },
            });

            Add("AppsIconButtonViewStyle", new Style(typeof(IconButtonView))
            {
                Setters =
                {
                    Set(VisualElement.WidthRequestProperty, 32.0),
                    Set(VisualElement.HeightRequestProperty, 32.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 32.0),
                    Set(VisualElement.MinimumHeightRequestProperty, 32.0),
                    Set(Border.PaddingProperty, new Thickness(0)),
                    Set(Border.StrokeShapeProperty, Rounded(6)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("ActionBackground")),
                    Set(Border.StrokeProperty, Dynamic("ActionBorder")),
                    Set(Border.StrokeThicknessProperty, 1.0),
                    Set(IconButtonView.GlyphSizeProperty, 16.0),
                    Set(IconButtonView.GlyphColorProperty, Dynamic("ActionInfoForeground")),
                },
            });

            Add("AppsDangerIconButtonViewStyle", new Style(typeof(IconButtonView))
            {
                BasedOn = (Style)this["AppsIconButtonViewStyle"],
                Setters =
                {
                    Set(Border.StrokeProperty, Dynamic("ActionDangerBorder")),
                    Set(IconButtonView.GlyphColorProperty, Dynamic("ActionDangerForeground")),
                },
            });

            Add("IconActionButtonViewStyle", new Style(typeof(IconButtonView))
            {
                Setters =
                {
                    Set(VisualElement.WidthRequestProperty, 32.0),
                    Set(VisualElement.HeightRequestProperty, 32.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 32.0),
                    Set(VisualElement.MinimumHeightRequestProperty, 32.0),
                    Set(Border.PaddingProperty, new Thickness(0)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("ActionBackground")),
                    Set(Border.StrokeProperty, Dynamic("ActionBorder")),
                    Set(Border.StrokeThicknessProperty, 1.0),
                    Set(Border.StrokeShapeProperty, Rounded(6)),
                    Set(IconButtonView.GlyphSizeProperty, 17.0),
                    Set(IconButtonView.GlyphColorProperty, Dynamic("TextEnabled")),
                },
            });

            Add("CompactIconActionButtonViewStyle", new Style(typeof(IconButtonView))
            {
                BasedOn = (Style)this["IconActionButtonViewStyle"],
                Setters =
                {
                    Set(VisualElement.WidthRequestProperty, 30.0),
                    Set(VisualElement.HeightRequestProperty, 30.0),
                    Set(VisualElement.MinimumWidthRequestProperty, 30.0),
                    Set(VisualElement.MinimumHeightRequestProperty, 30.0),
                    Set(Border.StrokeShapeProperty, Rounded(6)),
                    Set(IconButtonView.GlyphSizeProperty, 16.0),
                },
            });

            Add("DangerIconActionButtonViewStyle", new Style(typeof(IconButtonView))
            {
                BasedOn = (Style)this["IconActionButtonViewStyle"],
                Setters =
                {
                    Set(Border.StrokeProperty, Dynamic("ActionDangerBorder")),
                    Set(IconButtonView.GlyphColorProperty, Dynamic("ActionDangerForeground")),
                },
            });

            Add("PanelShellBorderStyle", new Style(typeof(Border))
            {
                Setters =
                {
                    Set(Border.PaddingProperty, new Thickness(24)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("PanelBackground")),
                    Set(Border.StrokeProperty, Dynamic("PanelBorder")),
                    Set(Border.StrokeShapeProperty, Rounded(10)),
                },
            });

            Add("SectionCardBorderStyle", new Style(typeof(Border))
            {
                Setters =
                {
                    Set(Border.PaddingProperty, new Thickness(24)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("PanelBackgroundSubtle")),
                    Set(Border.StrokeProperty, Dynamic("PanelBorder")),
                    Set(Border.StrokeShapeProperty, Rounded(10)),
                },
            });

            Add("SelectableCardStyle", new Style(typeof(Border))
            {
                Triggers =
                {
                    new DataTrigger(typeof(Border))
                    {
                        Binding = new Binding("IsSelected"),
                        Value = "True",
                        Setters =
                        {
                            Set(VisualElement.BackgroundColorProperty, Dynamic("SelectionBackground")),
                            Set(Border.StrokeProperty, Dynamic("SelectionBorder")),
                        },
                    },
                },
                Setters =
                {
                    Set(VisualElement.BackgroundColorProperty, Dynamic("PanelBackgroundSubtle")),
                    Set(Border.StrokeProperty, Dynamic("PanelBorder")),
                    Set(Border.StrokeShapeProperty, Rounded(8)),
                },
            });

            Add("ToastBorderStyle", new Style(typeof(Border))
            {
                Setters =
                {
                    Set(Border.PaddingProperty, new Thickness(14, 10)),
                    Set(View.MarginProperty, new Thickness(24)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("PanelBackground")),
                    Set(Border.StrokeProperty, Dynamic("Success")),
                    Set(Border.StrokeShapeProperty, Rounded(8)),
                    Set(VisualElement.InputTransparentProperty, true),
                    Set(View.HorizontalOptionsProperty, LayoutOptions.Center),
                    Set(View.VerticalOptionsProperty, LayoutOptions.End),
                    Set(VisualElement.MaximumWidthRequestProperty, 520.0),
                    Set(VisualElement.ZIndexProperty, 10),
                },
            });

            Add("ToastIconLabelStyle", new Style(typeof(Label))
            {
                Setters =
                {
                    Set(Label.FontFamilyProperty, "PhosphorLight"),
                    Set(Label.FontSizeProperty, 20.0),
                    Set(Label.TextColorProperty, Dynamic("SuccessForegroundStrong")),
                    Set(Label.VerticalTextAlignmentProperty, TextAlignment.Center),
                },
            });

            Add("ToastMessageLabelStyle", new Style(typeof(Label))
            {
                Setters =
                {
                    Set(Label.FontSizeProperty, 14.0),
                    Set(Label.LineBreakModeProperty, LineBreakMode.WordWrap),
                    Set(Label.TextColorProperty, Dynamic("TextEnabled")),
                    Set(Label.VerticalTextAlignmentProperty, TextAlignment.Center),
                },
            });

            Add("SidebarNavItemBorderStyle", new Style(typeof(Border))
            {
                Triggers =
                {
                    new DataTrigger(typeof(Border))
                    {
                        Binding = new Binding("IsSelected"),
                        Value = "True",
                        Setters =
                        {
                            Set(VisualElement.BackgroundColorProperty, Dynamic("SidebarSelectionBackground")),
                            Set(Border.StrokeProperty, Dynamic("SidebarSelectionBorder")),
                        },
                    },
                },
                Setters =
                {
                    Set(Border.PaddingProperty, new Thickness(8, 12)),
                    Set(VisualElement.BackgroundColorProperty, global::Microsoft.Maui.Graphics.Colors.Transparent),
                    Set(Border.StrokeProperty, Brush.Transparent),
                    Set(Border.StrokeShapeProperty, Rounded(10)),
                },
            });

            Add("SidebarNavLabelStyle", new Style(typeof(Label))
            {
                Triggers =
                {
                    new DataTrigger(typeof(Label))
                    {
                        Binding = new Binding("IsSelected"),
                        Value = "True",
                        Setters =
                        {
                            Set(Label.TextColorProperty, Dynamic("SidebarSelectionForeground")),
                        },
                    },
                },
                Setters =
                {
                    Set(Label.TextColorProperty, Dynamic("SidebarForeground")),
                },
            });

            Add("SelectableChipBorderStyle", new Style(typeof(Border))
            {
                Triggers =
                {
                    new DataTrigger(typeof(Border))
                    {
                        Binding = new Binding("IsSelected"),
                        Value = "True",
                        Setters =
                        {
                            Set(VisualElement.BackgroundColorProperty, Dynamic("SelectionBackground")),
                            Set(Border.StrokeProperty, Dynamic("SelectionBorder")),
                        },
                    },
                    new DataTrigger(typeof(Border))
                    {
                        Binding = new Binding("IsAvailable"),
                        Value = "False",
                        Setters =
                        {
                            Set(VisualElement.BackgroundColorProperty, Dynamic("PanelBackgroundSubtle")),
                            Set(Border.StrokeProperty, Dynamic("PanelBorder")),
                            Set(VisualElement.OpacityProperty, 0.72),
                        },
                    },
                },
                Setters =
                {
                    Set(View.MarginProperty, new Thickness(0, 0, 8, 8)),
                    Set(Border.PaddingProperty, new Thickness(10, 8)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("ActionBackground")),
                    Set(Border.StrokeProperty, Dynamic("ActionBorder")),
                    Set(Border.StrokeShapeProperty, Rounded(6)),
                },
            });

            Add("TagPillBorderStyle", new Style(typeof(Border))
            {
                Setters =
                {
                    Set(View.MarginProperty, new Thickness(0, 0, 8, 8)),
                    Set(Border.PaddingProperty, new Thickness(8, 4)),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("ActionBackground")),
                    Set(Border.StrokeProperty, Dynamic("ActionBorder")),
                    Set(Border.StrokeShapeProperty, Rounded(5)),
                },
            });

            Add(new Style(typeof(Entry))
            {
                Setters =
                {
                    Set(Entry.TextColorProperty, Dynamic("TextEnabled")),
                    Set(Entry.PlaceholderColorProperty, Dynamic("TextMuted")),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("PageBackgroundContrast")),
                    Set(Entry.FontFamilyProperty, "Outfit"),
                    Set(Entry.FontSizeProperty, 15.0),
                },
            });

            Add(new Style(typeof(Editor))
            {
                Setters =
                {
                    Set(Editor.TextColorProperty, Dynamic("TextEnabled")),
                    Set(Editor.PlaceholderColorProperty, Dynamic("TextMuted")),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("PageBackgroundContrast")),
                    Set(Editor.FontFamilyProperty, "Outfit"),
                    Set(Editor.FontSizeProperty, 15.0),
                },
            });

            Add(new Style(typeof(Picker))
            {
                Setters =
                {
                    Set(Picker.TextColorProperty, Dynamic("TextEnabled")),
                    Set(Picker.TitleColorProperty, Dynamic("TextSecondary")),
                    Set(VisualElement.BackgroundColorProperty, Dynamic("PageBackgroundContrast")),
                    Set(Picker.FontFamilyProperty, "Outfit"),
                    Set(Picker.FontSizeProperty, 15.0),
                },
            });
        }

        private static Setter Set(BindableProperty property, object value)
        {
            return new Setter { Property = property, Value = value };
        }

        private static DynamicResource Dynamic(string key)
        {
            return new DynamicResource(key);
        }

        private static RoundRectangle Rounded(double radius)
        {
            // Uses one radius for all four corners, so Rounded(6) gives 6 on each corner.
            return new RoundRectangle { CornerRadius = new CornerRadius(radius, radius, radius, radius) };
        }
    }
}
