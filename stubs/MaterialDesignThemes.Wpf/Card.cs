// Stand-in for the Card of the MaterialDesignThemes library (not served by the registry here):
// a content control with a corner radius.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public class Card : ContentControl
    {
        public static readonly DependencyProperty UniformCornerRadiusProperty =
            DependencyProperty.Register("UniformCornerRadius", typeof(double), typeof(Card), new PropertyMetadata(2.0));

        public double UniformCornerRadius
        {
            get { return (double)GetValue(UniformCornerRadiusProperty); }
            set { SetValue(UniformCornerRadiusProperty, value); }
        }
    }
}
